/*
 * Writes calibration coefficients for one channel to the device through the service that
 * CalibrationCoefficientsServiceFactory returns for the given service type. No exception leaves
 * SetCalibrationCoefficients. Every failure is logged with the channel name and shows up only as a
 * false result, so callers must check it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Calibration.Configuration.CalibrationTree;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonObject.Exceptions;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Services;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using CalibrationUtilityTool.Config.Logging;


namespace CalibrationUtilityTool.Managers
{
    [POCOViewModel]
    public class CalibrationSetter
    {
        private Device Device { get; }

        private string CurrentChannelName { get; }

        private string CalibrationServiceType { get; }

        protected CalibrationSetter(Device device, string currentChannelName, string calibrationServiceType)
        {
            Device = device;
            CurrentChannelName = currentChannelName;
            CalibrationServiceType = calibrationServiceType;
        }

        public static CalibrationSetter Create(Device device, string currentChannelName, string calibrationServiceType)
        {
            // ViewModelSource.Create builds a generated subclass, which needs the protected
            // constructor.
            return ViewModelSource.Create(() => new CalibrationSetter(device, currentChannelName, calibrationServiceType));
        }

        public async Task<bool> SetCalibrationCoefficients(IEnumerable<CalibrationCoefficient> calibrationCoefficients)
        {
            var type = GetType();
            var isSuccess = false;
            try
            {
                await CalibrationCoefficientsServiceFactory.GetInstance(CalibrationServiceType, Device)
                    .SetDataAsync(calibrationCoefficients);
                // This is set only after SetDataAsync completes, so any exception leaves the
                // result false.
                isSuccess = true;
            }
            catch (CalibrationServiceException calibrationException)
            {
                // A service exception adds its AdditionalData to the message, followed by the
                // current channel name.
                JalmenexLogging.LogErrorException(type, "SetCalibrationCoefficients",
                    string.Format(Resources.CalibrationCoefficientsInitializeError, calibrationException.AdditionalData, CurrentChannelName) + "\n",
                    calibrationException, calibrationException.Message);
            }
            catch (System.Exception unexpectedException)
            {
                // Catches every other exception, so none is rethrown. The message puts an empty
                // string where AdditionalData would go.
                JalmenexLogging.LogErrorException(type, "SetCalibrationCoefficients",
                     string.Format(Resources.CalibrationCoefficientsInitializeError, string.Empty, CurrentChannelName) + "\n",
                    unexpectedException, unexpectedException.Message);
            }
            return isSuccess;
        }
    }
}
