/*
 * Restores the backed-up channel settings and calibration coefficients of one sensor's channels to
 * the device. GetInstance hands out one shared Restorer. Initialize stores the device, sensor and
 * channel selection and builds a CalibrationTreeSelector over the device's calibration tree. Until
 * Initialize has run once, Restore returns without doing anything. Restore walks the selector's
 * channel list and, for each channel, creates a CalibrationRestorer and writes the settings before
 * the coefficients.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.Base;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Managers;

namespace CalibrationUtilityTool.Models
{
    public class Restorer
    {
        #region Свойства

        /// <summary>
        /// Created on the first GetInstance call and reused afterwards, so every caller shares the
        /// state left by the latest Initialize.
        /// </summary>
        private static Restorer RestorerInstance { get; set; }

        private bool IsReadyForBackup { get; set; }

        private Device Device { get; set; }

        private CalibrationTreeSelector CalibrationTreeSelector { get; set; }

        private Sensor SelectedSensor { get; set; }

        private string SelectedChannel { get; set; }

        private string CurrentChannelName { get; set; }

        private List<string> ChannelsList
        {
            get { return CalibrationTreeSelector.GetChannelsList(SelectedSensor, SelectedChannel); }
        }

        private string CalibrationServiceType
        {
            get { return CalibrationTreeSelector.GetCalibrationServiceType(); }
        }

        /// <summary>
        /// Like CalibrationCoefficients below, this is recomputed from the selector on every read
        /// and is keyed by CurrentChannelName.
        /// </summary>
        private List<ChannelSetting> ChannelSettings
        {
            get { return CalibrationTreeSelector.GetBackupedChannelSettings(SelectedSensor, CurrentChannelName); }
        }

        private List<CalibrationCoefficient> CalibrationCoefficients
        {
            get { return CalibrationTreeSelector.GetBackupedCalibrationCoefficients(SelectedSensor, CurrentChannelName); }
        }

        #endregion

        #region Конструктор

        private Restorer()
        {
        }

        #endregion

        #region Методы

        public static Restorer GetInstance()
        {
            return RestorerInstance ?? (RestorerInstance = new Restorer());
        }

        public void Initialize(Device device, IOType ioType, Sensor selectedSensor, string selectedChannel)
        {
            Device = device;
            CalibrationTreeSelector = new CalibrationTreeSelector(Device.CalibrationTree, ioType);
            SelectedSensor = selectedSensor;
            SelectedChannel = selectedChannel;
            IsReadyForBackup = true;
        }

        public async Task Restore()
        {
            if (!IsReadyForBackup)
            {
                return;
            }

            foreach (var channel in ChannelsList)
            {
                // This must be set before ChannelSettings and CalibrationCoefficients are read,
                // because both look up the backup for this name. Any exception that surfaces from
                // either await ends the loop, and the remaining channels are skipped.
                CurrentChannelName = channel;
                var calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
                await calibrationRestorer.RestoreChannelSettings(ChannelSettings);
                await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
            }
        }

        #endregion
    }
}
