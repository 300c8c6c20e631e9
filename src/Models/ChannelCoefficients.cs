/*
 * Groups up to three calculated coefficients under one channel name.
 */
namespace CalibrationUtilityTool.Models
{
    public class ChannelCoefficients
    {
        public string ChannelName { get; set; }

        public CalculatedCoefficient Coefficient1 { get; set; }

        public CalculatedCoefficient Coefficient2 { get; set; }

        public CalculatedCoefficient Coefficient3 { get; set; }
    }
}
