/*
 * Builds the observable list of channel signals for display: one entry per requested channel name,
 * each holding that channel's current signal value from the sensor as text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Calibration.Configuration.CalibrationTree;

namespace CalibrationUtilityTool.Models
{
    public static class ChannelSignalInitializer
    {
        /// <summary>
        /// The result keeps the order of channelsList. A name with no matching channel in
        /// selectedSensor makes First throw InvalidOperationException.
        /// </summary>
        public static ObservableCollection<ChannelSignal> Initialize(Sensor selectedSensor, List<string> channelsList)
        {
            var channelSignals = new ObservableCollection<ChannelSignal>();
            foreach (var channel in channelsList)
            {
                channelSignals.Add(new ChannelSignal
                {
                    ChannelName = channel,
                    Signal = new MeasuringSignal
                    {
                        Value = selectedSensor.Channels.First(ch => ch.ChannelName.FullName == channel).Signal.Value.ToString()
                    }
                });
            }
            return channelSignals;
        }
    }
}
