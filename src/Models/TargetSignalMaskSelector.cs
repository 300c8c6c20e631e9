/*
 * Chooses the .NET numeric format string used to display a sensor's values. GetMask looks the
 * sensor up by FullName in the inputs or outputs section of the calibration tree, as set by the
 * IOType given at construction. It reads the value type and accuracy from that sensor, and
 * SelectMask maps them to a format.
 */
using System;
using System.Linq;
using Calibration.Configuration.CalibrationTree;
using CalibrationUtilityTool.DataTypes;

namespace CalibrationUtilityTool.Models
{
    public class TargetSignalMaskSelector
    {
        private CalibrationTree CalibrationTree { get; }

        private IOType IoType { get; }

        public TargetSignalMaskSelector(CalibrationTree calibrationTree, IOType ioType)
        {
            CalibrationTree = calibrationTree;
            IoType = ioType;
        }

        public string GetMask(Sensor selectedSensor)
        {
            switch (IoType)
            {
                case IOType.Inputs:
                    var inputSensor =
                        CalibrationTree.Inputs.Sensors.FirstOrDefault(
                            s => s.FullName == selectedSensor.FullName);
                    // Inputs take the value type from the first channel's signal. A missing sensor
                    // or an empty channel list leaves it null, which SelectMask rejects.
                    var inputValueType = inputSensor?.Channels
                        .FirstOrDefault()?
                        .Signal
                        .ValueType;
                    var inputAccuracy =
                        CalibrationTree.Inputs.Sensors.FirstOrDefault(
                            s => s.FullName == selectedSensor.FullName)?.Accuracy ?? 0;
                    // An accuracy of 0, or a sensor that was not found, falls back to 3 decimal
                    // places.
                    return SelectMask(inputValueType, inputAccuracy == 0 ? 3 : inputAccuracy);
                case IOType.Outputs:
                    var outputSensor =
                        CalibrationTree.Outputs.Sensors.FirstOrDefault(
                            s => s.FullName == selectedSensor.FullName);
                    // Outputs take it from the first setting whose runtime type is exactly
                    // SignalSetting, so subclasses of SignalSetting do not match.
                    var outputValueType = outputSensor?.Channels
                        .FirstOrDefault()?
                        .Settings
                        .FirstOrDefault(setting => setting.GetType() == typeof(SignalSetting))?
                        .ValueType;
                    var outputAccuracy =
                        CalibrationTree.Outputs.Sensors.FirstOrDefault(
                            s => s.FullName == selectedSensor.FullName)?.Accuracy ?? 0;
                    return SelectMask(outputValueType, outputAccuracy == 0 ? 3 : outputAccuracy);

                default:
                    throw new ArgumentOutOfRangeException(nameof(IoType), IoType, null);
            }
        }

        /// <summary>
        /// Both decimal types give the N format with accuracy digits; for example, Float with
        /// accuracy 2 gives "N2". UInteger gives "D" and ignores accuracy. Any other value,
        /// including null, throws ArgumentOutOfRangeException.
        /// </summary>
        private static string SelectMask(string signalValueType, int accuracy)
        {
            switch (signalValueType)
            {
                case "DecimalWithErrorCode":
                    return "N" + accuracy;
                case "UInteger":
                    return "D";
                case "Float":
                    return "N" + accuracy;
                default:
                    throw new ArgumentOutOfRangeException(nameof(signalValueType), signalValueType, null);
            }
        }
    }
}
