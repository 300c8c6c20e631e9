/*
 * Marks whether a channel is an input or an output; scaling receives this value.
 */
namespace CalibrationUtilityTool.DataTypes {
    public enum IOType {
        Inputs = 0,
        Outputs = 1
    }
}
