/*
 * Pairs a channel name with its measuring signal for display.
 */
namespace CalibrationUtilityTool.Models
{
    public class ChannelSignal
    {
        public string ChannelName { get; set; }
        public MeasuringSignal Signal { get; set; }
    }
}
