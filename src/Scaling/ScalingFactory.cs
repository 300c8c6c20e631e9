/*
 * Builds the scaling of a channel from its configuration in the calibration tree: a line through
 * the channel's configured range, or a platinum resistance thermometer.
 */
using System;
using System.Linq;
using Calibration.Configuration.CalibrationTree;
using CalibrationUtilityTool.DataTypes;

namespace CalibrationUtilityTool.Scaling {
    public static class ScalingFactory {
        public static IScaling GetInstance(ScalingType scalingType, CalibrationTree calibrationTree, Sensor sensor,
            string channelName, IOType ioType) {
            var section = ioType == IOType.Inputs ? calibrationTree.Inputs : calibrationTree.Outputs;
            var scaling = section.Sensors.First(s => s.FullName == sensor.FullName).Channels
                .First(channel => channel.ChannelName.FullName == channelName).Scaling;
            switch (scalingType) {
                case ScalingType.LinearCharacteristic:
                    return new LinearCharacteristic(scaling.MinSignal, scaling.MaxSignal, scaling.MinValue, scaling.MaxValue);
                case ScalingType.Resistance:
                    return new Resistance(scaling.R0);
                default:
                    throw new ArgumentOutOfRangeException(nameof(scalingType), scalingType, null);
            }
        }
    }

    /// <summary>
    /// Scale maps a signal in [MinSignal, MaxSignal] linearly onto [MinValue, MaxValue].
    /// </summary>
    public class LinearCharacteristic : IScaling {
        private double MinSignal { get; }
        private double MaxSignal { get; }
        private double MinValue { get; }
        private double MaxValue { get; }

        public LinearCharacteristic(double minSignal, double maxSignal, double minValue, double maxValue) {
            MinSignal = minSignal;
            MaxSignal = maxSignal;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public double Scale(double signalValue) {
            return MinValue + (signalValue - MinSignal) * (MaxValue - MinValue) / (MaxSignal - MinSignal);
        }

        public double ReverseScale(object signalValue) {
            return MinSignal + (Convert.ToDouble(signalValue) - MinValue) * (MaxSignal - MinSignal) / (MaxValue - MinValue);
        }
    }

    /// <summary>
    /// Platinum resistance thermometer after IEC 60751: Scale gives the temperature of a resistance,
    /// ReverseScale the resistance at a temperature, R(t) = R0 (1 + A t + B t^2 + C (t - 100) t^3),
    /// with C only below 0 degrees.
    /// </summary>
    public class Resistance : IScaling {
        private const double A = 3.9083e-3;
        private const double B = -5.775e-7;
        private const double C = -4.183e-12;

        private double R0 { get; }

        public Resistance(double r0) {
            R0 = r0;
        }

        public double Scale(double signalValue) {
            // The quadratic inverse is exact at and above 0 degrees; below it Newton's method adds
            // the C term.
            var t = (-A + Math.Sqrt(A * A - 4 * B * (1 - signalValue / R0))) / (2 * B);
            for (var i = 0; i < 10 && t < 0; i++) {
                t -= (ReverseScale(t) - signalValue) / (R0 * (A + 2 * B * t + C * (4 * t - 300) * t * t));
            }
            return t;
        }

        public double ReverseScale(object signalValue) {
            var t = Convert.ToDouble(signalValue);
            return R0 * (1 + A * t + B * t * t + (t < 0 ? C * (t - 100) * t * t * t : 0));
        }
    }
}
