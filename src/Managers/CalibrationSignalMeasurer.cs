/*
 * Reads and writes one channel's signal on the device and records the measured pair in the
 * coefficient at the current calibration point. GetSignal stores a reading as XValue. SetSignal
 * writes the point's value to the device and stores it as YValue. When a scaling type is given,
 * ScalingFactory builds an IScaling from the device calibration tree, the sensor, the channel name
 * and the IO type, and it converts between point values and raw signal values. Every method logs
 * failures and returns false instead of throwing. CheckSignal only tests whether a read succeeds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calibration.Configuration.CalibrationTree;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonObject.Communication;
using CalibrationUtilityTool.CommonObject.Exceptions;
using CalibrationUtilityTool.Config.Logging;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Scaling;
using CalibrationUtilityTool.Services;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace CalibrationUtilityTool.Managers {
    [POCOViewModel]
    public class CalibrationSignalMeasurer {
        #region Properties

        private Device Device { get; }

        private Sensor SelectedSensor { get; }

        private string CurrentChannelName { get; }

        private IOType IoType { get; }
        
        /// <summary>
        /// Holds the scaling from the most recent scaled call. It is rebuilt on every call that
        /// uses scaling, so nothing else relies on it.
        /// </summary>
        private IScaling Scaling { get; set; }
        

        #endregion

        #region Constructors

        protected CalibrationSignalMeasurer(Device device, Sensor selectedSensor, string currentChannelName,
            IOType ioType) {
            Device = device;
            SelectedSensor = selectedSensor;
            CurrentChannelName = currentChannelName;
            IoType = ioType;
        }

        #endregion

        #region Static methods

        public static CalibrationSignalMeasurer Create(Device device, Sensor selectedSensor, string currentChannelName,
            IOType ioType) {
            return ViewModelSource.Create(() =>
                new CalibrationSignalMeasurer(device, selectedSensor, currentChannelName, ioType));
        }

        #endregion

        #region Methods

        /// <summary>
        /// The value stored is the result returned by GetSignalAsync, not signal.Value, which is
        /// cleared before the read. A bad point index throws after the read; the generic catch logs
        /// it and the method returns false.
        /// </summary>
        public async Task<bool> GetSignal(Signal signal, List<CalibrationCoefficient> calibrationCoefficients,
            int currentCalibrationPointIndex, ScalingType scalingType) {
            var thisType = GetType();
            var isSuccess = false;
            try {
                var service = new SignalService(Device);

                signal.Value = null;
                var result = await service.GetSignalAsync(new[] {signal});

                if (scalingType != ScalingType.None) {
                    Scaling = ScalingFactory.GetInstance(scalingType, Device.CalibrationTree, SelectedSensor,
                        CurrentChannelName, IoType);
                    calibrationCoefficients[currentCalibrationPointIndex].XValue = Scaling.ReverseScale(result);
                }
                else {
                    calibrationCoefficients[currentCalibrationPointIndex].XValue = Convert.ToDouble(result);
                }
                isSuccess = true;
            }
            catch (SignalServiceException ex) {
                JalmenexLogging.LogErrorException(thisType, "GetSignal",
                    string.Format(Resources.SignalReadError, CurrentChannelName) + "\n", ex, ex.Message);
            }
            catch (Exception ex) {
                JalmenexLogging.LogErrorException(thisType, "GetSignal",
                    string.Format(Resources.SignalReadError, CurrentChannelName) + "\n", ex, ex.Message);
            }
            return isSuccess;
        }

        /// <summary>
        /// The value written is taken from the calibration point, through ReverseScale when scaling
        /// is on, and is logged before and after the write as debug messages.
        /// </summary>
        public async Task<bool> SetSignal(SignalSetting signal, List<CalibrationCoefficient> calibrationCoefficients,
            int currentCalibrationPointIndex, CalibrationPoint currentCalibrationPoint, ScalingType scalingType) {
            var thisType = GetType();
            var isSuccess = false;
            try {
                var service = new SignalService(Device);
                if (scalingType != ScalingType.None) {
                    Scaling = ScalingFactory.GetInstance(scalingType, Device.CalibrationTree, SelectedSensor,
                        CurrentChannelName, IoType);
                    signal.Value = Scaling.ReverseScale(currentCalibrationPoint.Value);
                }
                else {
                    signal.Value = currentCalibrationPoint.Value;
                }
                JalmenexLogging.LogDebugMessage(thisType, "SetSignal", string.Empty,
                    "Setting signal value = " + signal.Value, string.Empty);
                var readWriteResult = await service.SetSignalAsync(new[] {signal});
                JalmenexLogging.LogDebugMessage(thisType, "SetSignal", string.Empty,
                    "Setting signal value result = " + readWriteResult.Status, string.Empty);
                // YValue is recorded, and true returned, only for an Ok status. Any other status
                // leaves YValue unchanged and returns false.
                if (readWriteResult.Status == ReadWriteStatus.Ok) {
                    calibrationCoefficients[currentCalibrationPointIndex].YValue = currentCalibrationPoint.Value;
                    isSuccess = true;
                }
            }
            catch (SignalServiceException ex) {
                JalmenexLogging.LogErrorException(thisType, "SetSignal",
                    string.Format(Resources.SignalReadError, CurrentChannelName) + "\n", ex, ex.Message);
            }
            catch (Exception ex) {
                JalmenexLogging.LogErrorException(thisType, "SetSignal",
                    string.Format(Resources.SignalReadError, CurrentChannelName) + "\n", ex, ex.Message);
            }
          return isSuccess;
        }

        /// <summary>
        /// The reading is discarded; true only means GetSignalAsync finished without throwing.
        /// </summary>
        public async Task<bool> CheckSignal(Signal signal) {
            var thisType = GetType();
            var isSuccess = false;
            try {
                var service = new SignalService(Device);

                signal.Value = null;
                await service.GetSignalAsync(new[] {signal});
                isSuccess = true;
            }
            catch (SignalServiceException ex) {
                JalmenexLogging.LogErrorException(thisType, "CheckSignal",
                    string.Format(Resources.SignalReadError, CurrentChannelName) + "\n", ex, ex.Message);
            }
            catch (Exception ex) {
                JalmenexLogging.LogErrorException(thisType, "CheckSignal",
                    string.Format(Resources.SignalReadError, CurrentChannelName) + "\n", ex, ex.Message);
            }

            return isSuccess;
        }

        #endregion
    }
}
