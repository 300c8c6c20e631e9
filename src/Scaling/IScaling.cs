/*
 * Scale maps a double to a double, while ReverseScale accepts a raw object value. ScalingType.None
 * means that no IScaling is built.
 */
namespace CalibrationUtilityTool.Scaling {
    public interface IScaling {
        double ReverseScale(object signalValue);

        double Scale(double signalValue);
    }

    public enum ScalingType {
        None = 0,
        LinearCharacteristic = 1,
        Resistance = 2,
    }
}
