/*
 * Polls the input signal of each selected channel and shows the latest readings until the user
 * presses Next or Cancel. Sensor, signal and setting lookups read Device.CalibrationTree.Inputs
 * directly, matching the sensor by FullName and the channel by CurrentChannelName. That field
 * therefore works as a cursor shared by the polling loop and RestoreSettings. The constructor
 * builds the Signals rows and starts Polling without awaiting it. Next and Cancel stop polling by
 * clearing IsPolling and then return to settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Managers;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.ViewModelServices;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.Base;
using Calibration.Configuration.CalibrationTree.EnumerationItems;
using CalibrationUtilityTool.Helpers;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    [POCOViewModel]
    public class SignalCheckingViewModel : CalibrationStepViewModel
    {
        #region Properties

        #region Binding Properties

        /// <summary>
        /// Gets or sets the signals.
        /// </summary>
        /// <value>
        /// The signals.
        /// </value>
        public virtual ObservableCollection<ChannelSignal> Signals { get; set; }

        /// <summary>
        /// Gets the name of the sensor.
        /// </summary>
        /// <value>
        /// The name of the sensor.
        /// </value>
        public virtual string SensorName
        {
            get { return string.Format(Resources.CalibrationResults_Sensor, SelectedSensor.FullName); }
        }

        /// <summary>
        /// Gets the action to do title.
        /// </summary>
        /// <value>
        /// The action to do title.
        /// </value>
        public virtual string ActionToDo
        {
            get { return string.Format(Resources.CalibrationResults_ActionToDo, Resources.Next); }
        }

        /// <summary>
        /// Gets the cancel title.
        /// </summary>
        /// <value>
        /// The cancel title.
        /// </value>
        public virtual string CancelTitle
        {
            get { return Resources.Cancel; }
        }

        /// <summary>
        /// Gets the next title.
        /// </summary>
        /// <value>
        /// The next title.
        /// </value>
        public virtual string NextTitle
        {
            get { return Resources.Next; }
        }

        #endregion

        private Device Device { get; }
        private Sensor SelectedSensor { get; }
        private string SelectedChannel { get; }
        private bool IsPolling { get; set; }
        private string CurrentChannelName { get; set; }

        /// <summary>
        /// Taken from the first input sensor's first channel's first coefficient, not from
        /// SelectedSensor; it is null when any of these is missing.
        /// </summary>
        private string CalibrationServiceType
        {
            get
            {
                Sensor sensor = Device.CalibrationTree.Inputs.Sensors.FirstOrDefault();
                if (sensor == null)
                {
                    return null;
                }
                Channel channel = sensor.Channels.FirstOrDefault();
                if (channel == null)
                {
                    return null;
                }
                CalibrationCoefficient calibrationCoefficient = channel.CalibrationAlgorithm.CalibrationCoefficients.FirstOrDefault();
                return calibrationCoefficient?.AccessRule.Type;
            }
        }

        private List<string> ChannelsList
        {
            get
            {
                // Any value other than the localized AllChannels text is treated as a single
                // channel name; in the all-channels case the result is null when no input sensor
                // matches SelectedSensor's FullName.
                if (SelectedChannel != Resources.AllChannels)
                {
                    return new List<string> { SelectedChannel };
                }
                Sensor currentSensor = Device.CalibrationTree.Inputs.Sensors.FirstOrDefault(sensor => sensor.FullName == SelectedSensor.FullName);
                return currentSensor?.Channels.Select(channel => channel.ChannelName.FullName).ToList();
            }
        }

        /// <summary>
        /// Resolves against CurrentChannelName on every read and yields null if the sensor or
        /// channel is not found.
        /// </summary>
        private Signal Signal
        {
            get
            {
                Sensor currentSensor = Device.CalibrationTree.Inputs.Sensors.FirstOrDefault(sensor => sensor.FullName == SelectedSensor.FullName);
                return currentSensor?.Channels.FirstOrDefault(channel => channel.ChannelName.FullName == CurrentChannelName)?.Signal;
            }
        }

        private List<ChannelSetting> ChannelSettings
        {
            get
            {
                Sensor currentSensor = Device.CalibrationTree.Inputs.Sensors.FirstOrDefault(sensor => sensor.FullName == SelectedSensor.FullName);
                return currentSensor?.Channels.FirstOrDefault(channel => channel.ChannelName.FullName == CurrentChannelName)?.Settings;
            }
        }
        
        /// <summary>
        /// Example: a main timeout of 10 and two Timeout settings with values "5" and "3" give 18;
        /// a setting value that is not numeric makes Convert.ToInt32 throw.
        /// </summary>
        private int Timeout
        {
            get
            {
                int channelTimeout =
                    ChannelSettings.FindAll(setting => setting.Type == "Timeout")
                        .Select(setting => Convert.ToInt32(setting.Value)).Sum();
                return Device.CalibrationTree.MainTimeout.Value + channelTimeout;
            }
        }

        #endregion

        protected SignalCheckingViewModel(MainWindowViewModel parentViewModel, Sensor selectedSensor, string selectedChannel)
        {
            ParentViewModel = parentViewModel;
            Device = ParentViewModel.Model.Device;
            SelectedSensor = selectedSensor;
            SelectedChannel = selectedChannel;
            
            // Rows are built from ChannelsList here and Polling fills them by position, so both
            // must list the channels in the same order.
            Signals = ChannelSignalInitializer.Initialize(SelectedSensor, ChannelsList);

            // Started without await, so the constructor returns while the first measurement is
            // still pending.
            Polling();
        }

        #region Methods

        #region Initializers

        /// <summary>
        /// Creates the specified parent view model.
        /// </summary>
        /// <param name="parentViewModel">The parent view model.</param>
        /// <param name="selectedSensor">The selected sensor.</param>
        /// <param name="selectedChannel">The selected channel.</param>
        public static SignalCheckingViewModel Create(MainWindowViewModel parentViewModel, Sensor selectedSensor, string selectedChannel)
        {
            return ViewModelSource.Create(() => new SignalCheckingViewModel(parentViewModel, selectedSensor, selectedChannel));
        }

        #region Polling

        /// <summary>
        /// Runs until IsPolling is cleared, or not at all with no channel to poll; the flag is
        /// checked only before each channel, so one in-flight measurement can still finish after
        /// Next or Cancel.
        /// </summary>
        private async void Polling()
        {
            IsPolling = true;
            // ChannelsList is rebuilt from the tree on every pass.
            while (ChannelsList.Any())
            {
                int channelIndex = 0;
                foreach (string channelName in ChannelsList)
                {
                    if (!IsPolling)
                    {
                        return;
                    }
                    CurrentChannelName = channelName;
                    await GetSignalValue();
                    // The index advances for every channel; a channel with no value keeps the
                    // last reading in its row.
                    if (Signal.Value != null)
                    {
                        // The displayed text is read from the tree's Signal after measuring, not
                        // from the value GetSignalValue returns.
                        Signals[channelIndex].Signal.Value = Signal.Value.ToString();
                    }
                    channelIndex++;
                }
            }
        }

        private async Task<object> GetSignalValue()
        {
            // A new measurer is created for each reading and the 100 ms delay comes before every
            // CheckSignal call, so one pass over N channels takes at least N × 100 ms.
            CalibrationSignalMeasurer calibrationSignalMeasurer = CalibrationSignalMeasurer.Create(Device, SelectedSensor, CurrentChannelName, DataTypes.IOType.Inputs);
            await Task.Delay(100);
            return await calibrationSignalMeasurer.CheckSignal(Signal);
        }

        #endregion

        #endregion

        #region Handlers

        /// <summary>
        /// Hanlders click on next button.
        /// </summary>
        public async void Next()
        {
            IsPolling = false;
            // Polling may still be measuring a channel, and Polling and RestoreSettings both write
            // CurrentChannelName, so restoring starts only after a fixed 5000 ms pause.
            await Task.Delay(5000);
            await RestoreSettings();
            ParentViewModel.CalibratorInProgress = false;
            ParentViewModel.CalibrationStepContentControl = ParentViewModel.SettingsViewModel;
        }

        private async Task RestoreSettings()
        {
            // Channels are restored one at a time, each with its own restorer and the settings of
            // the channel just assigned.
            foreach (string channelName in ChannelsList)
            {
                CurrentChannelName = channelName;
                CalibrationRestorer calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
                await calibrationRestorer.RestoreChannelSettings(ChannelSettings);
            }
        }

        /// <summary>
        /// Hanlders click on cancel button.
        /// </summary>
        public void Cancel()
        {
            // Restore blocks until the shared Restorer completes, and IsPolling is cleared only
            // after it returns.
            Restore();
            IsPolling = false;
            ParentViewModel.CalibratorInProgress = false;
            ParentViewModel.CalibrationStepContentControl = ParentViewModel.SettingsViewModel;
        }

        private void Restore()
        {
            AsyncHelper.RunSync(() => Restorer.GetInstance().Restore());
        }

        #endregion

        #endregion
    }
}
