/*
 * Backs up a channel's settings and calibration coefficients, with one method for each. Settings
 * go through a ChannelSettingsService built for the device on each call. Coefficients go through
 * the service that CalibrationCoefficientsServiceFactory picks by service type. Both methods log
 * any failure with the channel name and rethrow it, so a true result always means success and
 * failures arrive as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.Base;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonObject.Exceptions;
using CalibrationUtilityTool.Config.Logging;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Services;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace CalibrationUtilityTool.Managers
{
    [POCOViewModel]
    public class CalibrationBackuper
    {
        private Device Device { get; }

        private string CurrentChannelName { get; }

        private string CalibrationServiceType { get; }

        protected CalibrationBackuper(Device device, string currentChannelName, string calibrationServiceType)
        {
            Device = device;
            CurrentChannelName = currentChannelName;
            CalibrationServiceType = calibrationServiceType;
        }

        public static CalibrationBackuper Create(Device device, string currentChannelName, string calibrationServiceType)
        {
            // ViewModelSource.Create returns a generated subclass, which is why the constructor is
            // protected.
            return ViewModelSource.Create(() => new CalibrationBackuper(device,currentChannelName, calibrationServiceType));
        }

        public async Task<bool> BackupChannelSettings(IEnumerable<ChannelSetting> channelSettings)
        {
            var type = GetType();
            // A null or empty settings list counts as a successful backup, and no service is
            // contacted.
            if (channelSettings == null || !channelSettings.Any())
            {
                return true;
            }
            try
            {
                // A new service instance is built for the current Device on every call.
                var channelSettingsService = new ChannelSettingsService(Device);
                await channelSettingsService.BackupChannelSettingsAsync(channelSettings);
            }
            catch (ChannelSettingsServiceException channelSettingsException)
            {
                // In the settings message, the channel name comes first and AdditionalData second,
                // which is the reverse of the coefficient messages below.
                JalmenexLogging.LogErrorException(type, "BackupChannelSettings",
                    string.Format(Resources.ChannelSettingsBackupError, CurrentChannelName,
                        channelSettingsException.AdditionalData) + "\n",
                    channelSettingsException, channelSettingsException.Message);
                // throw rethrows with the original stack trace, so the caller receives the
                // service's own exception after it has been logged.
                throw;
            }
            catch (Exception unexpectedException)
            {
                JalmenexLogging.LogErrorException(type, "BackupChannelSettings",
                    string.Format(Resources.ChannelSettingsBackupError, CurrentChannelName, string.Empty) + "\n",
                    unexpectedException, unexpectedException.Message);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Unlike BackupChannelSettings, this has no empty-list shortcut, so a null or empty
        /// sequence is passed to the service as it is.
        /// </summary>
        public async Task<bool> BackupCalibrationCoefficients(IEnumerable<CalibrationCoefficient> calibrationCoefficients)
        {
            var type = GetType();
            try
            {
                await CalibrationCoefficientsServiceFactory.GetInstance(CalibrationServiceType, Device)
                    .BackupDataAsync(calibrationCoefficients);
            }
            catch(CalibrationServiceException calibrationException)
            {
                // AdditionalData fills the first format slot and the channel name the second. The
                // general branch below passes an empty string in place of AdditionalData.
                JalmenexLogging.LogErrorException(type, "BackupCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsBackupError, calibrationException.AdditionalData,
                        CurrentChannelName) + "\n",
                    calibrationException, calibrationException.Message);
                throw;
            }
            catch(System.Exception unexpectedException)
            {
                JalmenexLogging.LogErrorException(type, "BackupCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsBackupError, string.Empty,
                        CurrentChannelName) + "\n",
                    unexpectedException, unexpectedException.Message);
                throw;
            }
            // Reached only when the backup completed, because both catch blocks rethrow.
            return true;
        }
    }
}
