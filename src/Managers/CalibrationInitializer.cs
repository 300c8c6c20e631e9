/*
 * Pushes a channel's settings and its calibration coefficients to the device before calibration,
 * each through its own service. Settings go through ChannelSettingsService. Coefficients go
 * through a service that the factory picks by the CalibrationServiceType name. Every failure is
 * logged with the channel name and then rethrown, so callers must handle exceptions; a true result
 * only means the call completed.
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
    public class CalibrationInitializer {
        #region Properties

        private Device Device { get; }

        private string CurrentChannelName { get; }

        private string CalibrationServiceType { get; }

        #endregion

        #region Constructors

        protected CalibrationInitializer(Device device, string currentChannelName, string calibrationServiceType) {
            Device = device;
            CurrentChannelName = currentChannelName;
            CalibrationServiceType = calibrationServiceType;
        }

        #endregion

        #region Static methods

        public static CalibrationInitializer Create(Device device, string currentChannelName,
            string calibrationServiceType) {
            return ViewModelSource.Create(() =>
                new CalibrationInitializer(device, currentChannelName, calibrationServiceType));
        }

        #endregion

        #region Methods

        /// <summary>
        /// A null or empty sequence counts as success, and no service is created. A lazy sequence
        /// is enumerated once by Any and again by the service.
        /// </summary>
        public async Task<bool> InitializeChannelSettings(IEnumerable<ChannelSetting> channelSettings) {
            var thisType = GetType();
            if ((channelSettings == null) || !channelSettings.Any())
                return true;

            try {
                var channelSettingsService = new ChannelSettingsService(Device);
                await channelSettingsService.InitializeChannelSettingsAsync(channelSettings);
            }
            catch (ChannelSettingsServiceException ex) {
                JalmenexLogging.LogErrorException(thisType, "InitializeChannelSettings",
                    string.Format(Resources.ChannelSettingsInitializeError, CurrentChannelName, ex.AdditionalData) +
                    "\n", ex, ex.Message);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            catch (Exception ex) {
                JalmenexLogging.LogErrorException(thisType, "InitializeChannelSettings",
                    string.Format(Resources.ChannelSettingsInitializeError, CurrentChannelName, string.Empty) + "\n", ex, ex.Message);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Unlike the settings path, there is no empty-input check here, so the service is resolved
        /// and called even for an empty sequence.
        /// </summary>
        public async Task<bool> InitializeCalibrationCoefficients(
            IEnumerable<CalibrationCoefficient> calibrationCoefficients) {
            var thisType = GetType();
            try {
                var initService = CalibrationCoefficientsServiceFactory
                    .GetInstance(CalibrationServiceType, Device);

                await initService.InitializeAsync(calibrationCoefficients);
            }
            catch (CalibrationServiceException ex) {
                // This resource takes AdditionalData first and the channel name second, the
                // reverse of the settings message order.
                JalmenexLogging.LogErrorException(thisType, "InitializeCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsInitializeError, ex.AdditionalData,
                        CurrentChannelName) + "\n", ex, ex.Message);
                throw;
            }
            catch (Exception ex) {
                // string.Empty fills the first placeholder, so the channel name still lands in the
                // second one.
                JalmenexLogging.LogErrorException(thisType, "InitializeCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsInitializeError, string.Empty, CurrentChannelName) +
                    "\n", ex, ex.Message);
                throw;
            }

            return true;
        }

        #endregion
    }
}
