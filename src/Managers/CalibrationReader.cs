/*
 * Reads a channel's calibration coefficients from the device through the coefficient service that
 * CalibrationCoefficientsServiceFactory returns for the given service type. Create goes through
 * DevExpress ViewModelSource, which builds a generated subclass, so the constructor is protected
 * rather than private. Failures are logged together with the channel name and then rethrown.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Calibration.Configuration.CalibrationTree;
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
    public class CalibrationReader
    {
        private Device Device { get; }

        private string CurrentChannelName { get; }

        private string CalibrationServiceType { get; }

        protected CalibrationReader(Device device, string currentChannelName, string calibrationServiceType)
        {
            Device = device;
            CurrentChannelName = currentChannelName;
            CalibrationServiceType = calibrationServiceType;
        }

        public static CalibrationReader Create(Device device, string currentChannelName, string calibrationServiceType)
        {
            return ViewModelSource.Create(() => new CalibrationReader(device, currentChannelName, calibrationServiceType));
        }

        /// <summary>
        /// Returns true once the read completes. Every failure is logged and rethrown with throw,
        /// which keeps the original stack trace, so this method never returns false.
        /// </summary>
        public async Task<bool> ReadCalibrationCoefficients(IEnumerable<CalibrationCoefficient> calibrationCoefficients)
        {
            var type = GetType();
            try
            {
                await CalibrationCoefficientsServiceFactory.GetInstance(CalibrationServiceType, Device)
                    .ReadDataAsync(calibrationCoefficients);
            }
            catch(CalibrationServiceException calibrationException)
            {
                // A service exception adds its AdditionalData to the message. The general branch
                // below puts an empty string in that place, and both messages name the current
                // channel.
                JalmenexLogging.LogErrorException(type, "ReadCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsBackupError, calibrationException.AdditionalData,
                        CurrentChannelName) + "\n",
                    calibrationException, calibrationException.Message);
                throw;
            }
            catch(System.Exception unexpectedException)
            {
                JalmenexLogging.LogErrorException(type, "ReadCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsBackupError, string.Empty,
                        CurrentChannelName) + "\n",
                    unexpectedException, unexpectedException.Message);
                // Catches every other exception type, so nothing escapes without first being
                // logged.
                throw;
            }
            return true;
        }
    }
}
