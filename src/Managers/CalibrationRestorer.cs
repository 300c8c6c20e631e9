/*
 * Writes channel settings and calibration coefficients back to the device through the same
 * services the initializer uses. Here every failure is logged with the channel name and swallowed.
 * Both methods return a plain Task, so a caller cannot tell whether the restore succeeded. They
 * only finish without throwing, unless the logging itself throws.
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

namespace CalibrationUtilityTool.Managers {
    [POCOViewModel]
    public class CalibrationRestorer {
        #region Properties

        private Device Device { get; }

        private string CurrentChannelName { get; }

        private string CalibrationServiceType { get; }

        #endregion

        #region Constructors

        protected CalibrationRestorer(Device device, string currentChannelName, string calibrationServiceType) {
            Device = device;
            CurrentChannelName = currentChannelName;
            CalibrationServiceType = calibrationServiceType;
        }

        #endregion

        #region Static methods

        public static CalibrationRestorer Create(Device device, string currentChannelName,
            string calibrationServiceType) {
            return ViewModelSource.Create(() =>
                new CalibrationRestorer(device, currentChannelName, calibrationServiceType));
        }

        #endregion

        #region Methods

        /// <summary>
        /// A null or empty sequence returns at once, without creating a service.
        /// </summary>
        public async Task RestoreChannelSettings(IEnumerable<ChannelSetting> channelSettings) {
            var thisType = GetType();
            if ((channelSettings == null) || !channelSettings.Any())
                return;

            try {
                var channelSettingsService = new ChannelSettingsService(Device);
                await channelSettingsService.RestoreChannelSettingsAsync(channelSettings);
            }
            catch (ChannelSettingsServiceException ex) {
                JalmenexLogging.LogErrorException(thisType, "RestoreChannelSettings",
                    string.Format(Resources.ChannelSettingsRestoreError, CurrentChannelName, ex.AdditionalData) +
                    "\n", ex, ex.Message);
            }
            catch (Exception ex) {
                JalmenexLogging.LogErrorException(thisType, "RestoreChannelSettings",
                    string.Format(Resources.ChannelSettingsRestoreError, CurrentChannelName, string.Empty) + "\n", ex, ex.Message);
            }
        }

        /// <summary>
        /// Only coefficients whose WasSet is false are restored. For example, if three coefficients
        /// come in and one has WasSet true, two are sent. A null argument makes Where throw inside
        /// the try, so it is logged by the generic catch.
        /// </summary>
        public async Task RestoreCalibrationCoefficients(IEnumerable<CalibrationCoefficient> calibrationCoefficients) {
            var thisType = GetType();
            try {
                // The query is lazy and the Select returns each element unchanged. Any and
                // RestoreDataAsync each run the WasSet filter again over the source.
                var coefficients =
                    calibrationCoefficients
                        .Where(coefficient => !coefficient.WasSet)
                        .Select(coefficient => coefficient);
                // If every coefficient was set, the method returns before resolving a service.
                if (!coefficients.Any())
                    return;

                var restoreService = CalibrationCoefficientsServiceFactory
                    .GetInstance(CalibrationServiceType, Device);

                await restoreService.RestoreDataAsync(coefficients);
            }
            catch (CalibrationServiceException ex) {
                // AdditionalData comes first and the channel name second, matching the
                // initializer's coefficient message.
                JalmenexLogging.LogErrorException(thisType, "RestoreCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsRestoreError, ex.AdditionalData,
                        CurrentChannelName) + "\n", ex, ex.Message);
            }
            catch (Exception ex) {
                JalmenexLogging.LogErrorException(thisType, "RestoreCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsRestoreError, string.Empty, CurrentChannelName) +
                    "\n", ex, ex.Message);
            }
        }

        #endregion
    }
}
