/*
 * Shows the coefficients computed for each channel of the selected sensor and, on Next, decides
 * which step the calibration wizard shows next. The per-channel values come from computed
 * properties that ask CalibrationTreeSelector about whichever channel CurrentChannelName holds.
 * Every loop therefore assigns that field before reading them, and afterwards it stays on the last
 * channel. Next first looks for channels with error coefficients and may hand off to a measurement
 * step. Otherwise it writes the valid coefficients to the device, notifies the user, and moves to
 * signal checking or back to settings. Cancel undoes changes through the shared Restorer.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonResources.ViewModel;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Managers;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.ViewModelServices;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.Base;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System;
using CalibrationUtilityTool.Helpers;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    /// <summary>
    /// DevExpress builds a runtime subclass of this POCO view model that raises change
    /// notifications for its virtual properties, which is why instances come from Create and the
    /// constructor is protected.
    /// </summary>
    [POCOViewModel]
    public class CalibrationResultsViewModel : CalibrationStepViewModel
    {
        #region Properties

        #region Binding Properties

        /// <summary>
        /// Gets or sets the coefficients.
        /// </summary>
        /// <value>
        /// The coefficients.
        /// </value>
        public virtual ObservableCollection<ChannelCoefficients> Coefficients { get; set; }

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

        /// <summary>
        /// Gets a value indicating whether is coefficient2 column visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if is coefficient2 column visible; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsCoefficient2ColumnVisible
        {
            // Visibility follows the coefficient count of CurrentChannelName, which after
            // construction is the last channel in ChannelsList; for example, three coefficients
            // show columns 2 and 3, and one coefficient hides both.
            get { return CalibrationCoefficients.Count > 1; }
        }

        /// <summary>
        /// Gets a value indicating whether is coefficient3 column visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if is coefficient3 column visible; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsCoefficient3ColumnVisible
        {
            get { return CalibrationCoefficients.Count > 2; }
        }

        /// <summary>
        /// Gets the coefficient1 column header.
        /// </summary>
        /// <value>
        /// The coefficient1 column header.
        /// </value>
        public virtual string Coefficient1ColumnHeader
        {
            // Indexes the first coefficient without a count check, so the current channel must
            // have at least one coefficient or this getter throws.
            get { return string.Format(Resources.CoefficientTxt, CalibrationCoefficients[0].Name); }
        }

        /// <summary>
        /// Gets the coefficient2 column header.
        /// </summary>
        /// <value>
        /// The coefficient2 column header.
        /// </value>
        public virtual string Coefficient2ColumnHeader
        {
            // With fewer than two coefficients the header is formatted with an empty name;
            // IsCoefficient2ColumnVisible hides the column in that case.
            get { return string.Format(Resources.CoefficientTxt, CalibrationCoefficients.Count > 1 ? CalibrationCoefficients[1].Name : string.Empty); }
        }

        /// <summary>
        /// Gets the coefficient3 column header.
        /// </summary>
        /// <value>
        /// The coefficient3 column header.
        /// </value>
        public virtual string Coefficient3ColumnHeader
        {
            get { return string.Format(Resources.CoefficientTxt, CalibrationCoefficients.Count > 2 ? CalibrationCoefficients[2].Name : string.Empty); }
        }

        #endregion

        private Device Device { get; }
        private IOType IoType { get; }
        private Sensor SelectedSensor { get; }
        private string SelectedChannel { get; }
        private string SelectedCalibrationCase { get; set; }
        /// <summary>
        /// Channel cursor read by ChannelSettings, CalibrationCoefficients and Timeout; each loop
        /// sets it before reading them, and it keeps the last value assigned.
        /// </summary>
        private string CurrentChannelName { get; set; }

        private CalibrationTreeSelector CalibrationTreeSelector { get; }
        private bool AreCalibratedChannelsExist { get; set; }
        private bool NeedToViewResults { get; set; }

        /// <summary>
        /// None of these lookups is cached: every read queries the calibration tree again for the
        /// current SelectedSensor, SelectedChannel and CurrentChannelName.
        /// </summary>
        private List<string> ChannelsList => CalibrationTreeSelector.GetChannelsList(SelectedSensor, SelectedChannel);
        private List<ChannelSetting> ChannelSettings => CalibrationTreeSelector.GetChannelSettings(SelectedSensor, CurrentChannelName);
        private List<CalibrationCoefficient> CalibrationCoefficients => CalibrationTreeSelector.GetCalibrationCoefficients(SelectedSensor, CurrentChannelName);
        private string CalibrationServiceType => CalibrationTreeSelector.GetCalibrationServiceType();
        /// <summary>
        /// Next reads this after SetCoefficients, so it uses the settings of the last channel that
        /// loop visited.
        /// </summary>
        private int Timeout => CalibrationTreeSelector.GetTimeout(ChannelSettings);

        /// <summary>
        /// Both dialog services are looked up by key in the parent's service container each time
        /// they are read.
        /// </summary>
        public IDialogService WaitingProcessDialogService => ParentViewModel.ServiceContainer.GetService<IDialogService>("ApplyingCoefficientsDialogService");
        public IDialogService RecalibrationDialogService => ParentViewModel.ServiceContainer.GetService<IDialogService>("RecalibrationDialogService");

        #endregion

        /// <summary>
        /// The selector is built from the device's calibration tree and the I/O type before the
        /// collection is filled, because every channel lookup in InitializeCoefficientsCollection
        /// goes through it.
        /// </summary>
        protected CalibrationResultsViewModel(MainWindowViewModel parentViewModel, IOType ioType, Sensor selectedSensor, string selectedChannel, string selectedCalibrationCase)
        {
            ParentViewModel = parentViewModel;
            Device = ParentViewModel.Model.Device;
            IoType = ioType;
            CalibrationTreeSelector = new CalibrationTreeSelector(Device.CalibrationTree, ioType);
            SelectedSensor = selectedSensor;
            SelectedChannel = selectedChannel;
            SelectedCalibrationCase = selectedCalibrationCase;
            InitializeCoefficientsCollection();
        }

        #region Methods

        #region Initializers

        /// <summary>
        /// Creates the specified parent view model.
        /// </summary>
        /// <param name="parentViewModel">The parent view model.</param>
        /// <param name="ioType">The input/output type.</param>
        /// <param name="selectedSensor">The selected sensor.</param>
        /// <param name="selectedChannel">The selected channel.</param>
        /// <param name="selectedCalibrationCase">The selected calibration case.</param>
        public static CalibrationResultsViewModel Create(MainWindowViewModel parentViewModel, IOType ioType, Sensor selectedSensor, string selectedChannel, string selectedCalibrationCase)
        {
            return ViewModelSource.Create(() => new CalibrationResultsViewModel(parentViewModel, ioType, selectedSensor, selectedChannel, selectedCalibrationCase));
        }
        
        private void InitializeCoefficientsCollection()
        {
            int accuracy = CalibrationTreeSelector.GetAccuracy(SelectedSensor);
            Coefficients = new ObservableCollection<ChannelCoefficients>();
            // One row per channel, added in ChannelsList order, all formatted with the single
            // per-sensor accuracy read above.
            foreach (string channelName in ChannelsList)
            {
                // Must come before CalibrationCoefficients is read, since that property resolves
                // against this field.
                CurrentChannelName = channelName;
                ChannelCoefficients channelCoefficients = ChannelCoefficientsInitializer.Initialize(CalibrationCoefficients, CurrentChannelName, accuracy);
                channelCoefficients.ChannelName = channelName;
                Coefficients.Add(channelCoefficients);
            }
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Hanlders click on next button.
        /// </summary>
        public async void Next()
        {
            // Example with channels A and B where B has an IsError coefficient: errorChannels is
            // [B], the recalibration dialog opens, and choosing recalibration switches to a
            // measurement step and returns here.
            List<string> errorChannels = GetErrorChannels();
            if (errorChannels.Any())
            {
                // NeedToRecalibrate also sets NeedToViewResults: closing the dialog without cancel
                // and without choosing recalibration keeps the user on this page, while a canceled
                // dialog goes on to apply the valid channels.
                if (NeedToRecalibrate(errorChannels))
                {
                    return;
                }
            }
            // Only NeedToRecalibrate writes this flag, so with no error channels it keeps the
            // value from an earlier click (false at first).
            if (NeedToViewResults)
            {
                return;
            }
            // Coefficients are written before branching because AreCalibratedChannelsExist is only
            // set inside SetCoefficients.
            await SetCoefficients();
            switch (IoType)
            {
                case IOType.Inputs:
                    // Shows a modal waiting dialog driven by Timeout, then moves to signal
                    // checking, whose constructor starts polling.
                    if (AreCalibratedChannelsExist)
                    {
                        ApplyingCoefficientsViewModel applyingCoefficientsViewModel = ApplyingCoefficientsViewModel.Create(Timeout);
                        WaitingProcessDialogService.ShowDialog(new List<UICommand>(), Resources.ApplyingCoefficientsProcessTitle, applyingCoefficientsViewModel);
                        ParentViewModel.CalibrationStepContentControl = SignalCheckingViewModel.Create(ParentViewModel, SelectedSensor, SelectedChannel);
                    }
                    else
                    {
                        // No channel took new coefficients, so channel settings are restored and
                        // the wizard returns to settings.
                        await RestoreSettings();
                        ParentViewModel.CalibratorInProgress = false;
                        ParentViewModel.CalibrationStepContentControl = ParentViewModel.SettingsViewModel;
                    }
                    break;
                case IOType.Outputs:
                    // Outputs skip signal checking and restore settings whether or not any channel
                    // was calibrated.
                    await RestoreSettings();
                    ParentViewModel.CalibratorInProgress = false;
                    ParentViewModel.CalibrationStepContentControl = ParentViewModel.SettingsViewModel;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(IoType), IoType, null);
            }
        }

        /// <summary>
        /// A channel is listed when any of its coefficients has IsError; a channel with no
        /// coefficients is never listed.
        /// </summary>
        private List<string> GetErrorChannels()
        {
            List<string> errorChannels = new List<string>();
            foreach (string channelName in ChannelsList)
            {
                CurrentChannelName = channelName;
                bool areCoefficientsNotError = true;
                foreach (CalibrationCoefficient calibrationCoefficient in CalibrationCoefficients)
                {
                    areCoefficientsNotError &= !calibrationCoefficient.IsError;
                }
                if (!areCoefficientsNotError)
                {
                    errorChannels.Add(CurrentChannelName);
                }
            }
            return errorChannels;
        }

        private bool NeedToRecalibrate(List<string> errorChannels)
        {
            RecalibrationViewModel recalibrationViewModel = RecalibrationViewModel.Create(errorChannels);
            // The dialog is modal, so WasCanceled and NeedToRecalibrate are read only after it
            // closes.
            RecalibrationDialogService.ShowDialog(new List<UICommand>(), Brand.Properties.Resources.ApplicationTitle, recalibrationViewModel);
            NeedToViewResults = !recalibrationViewModel.WasCanceled;
            if (recalibrationViewModel.NeedToRecalibrate)
            {
                switch (IoType)
                {
                    case IOType.Inputs:
                        ParentViewModel.CalibrationStepContentControl = MeasurementViewModel.Create(ParentViewModel, IoType, SelectedSensor, SelectedChannel, errorChannels, SelectedCalibrationCase);
                        break;
                    case IOType.Outputs:
                        ParentViewModel.CalibrationStepContentControl = MeasurementOutputsViewModel.Create(ParentViewModel, IoType, SelectedSensor, SelectedChannel, errorChannels, SelectedCalibrationCase);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(IoType), IoType, null);
                }
                // True makes Next return at once, so nothing is written to the device.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each channel gets its own restorer and is awaited in turn, so channels are restored one
        /// after another in ChannelsList order.
        /// </summary>
        private async Task RestoreSettings()
        {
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
            // Restore blocks the calling thread until the shared Restorer finishes, so the view
            // switch happens only afterwards; unlike Next, this path does not use the per-channel
            // RestoreSettings.
            Restore();
            ParentViewModel.CalibratorInProgress = false;
            ParentViewModel.CalibrationStepContentControl = ParentViewModel.SettingsViewModel;
        }

        private void Restore()
        {
            AsyncHelper.RunSync(() => Restorer.GetInstance().Restore());
        }
        
        /// <summary>
        /// Every channel ends either written or restored: valid coefficients are sent to the
        /// device, and a failed write or any IsError coefficient restores that channel's
        /// coefficients. Example: if A writes successfully and B fails, the success notice lists A,
        /// the error notice lists B, and AreCalibratedChannelsExist becomes true.
        /// </summary>
        private async Task SetCoefficients()
        {
            List<string> calibratedChannels = new List<string>();
            List<string> errorChannels = new List<string>();
            foreach (string channelName in ChannelsList)
            {
                CurrentChannelName = channelName;
                bool areCoefficientsNotError = true;
                CalibrationSetter calibrationSetter = CalibrationSetter.Create(Device, CurrentChannelName, CalibrationServiceType);
                CalibrationRestorer calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
                foreach (CalibrationCoefficient calibrationCoefficient in CalibrationCoefficients)
                {
                    areCoefficientsNotError &= !calibrationCoefficient.IsError;
                }
                if (areCoefficientsNotError)
                {
                    // Only a true result from the setter marks the channel as calibrated.
                    if (await calibrationSetter.SetCalibrationCoefficients(CalibrationCoefficients))
                    {
                        AreCalibratedChannelsExist = true;
                        calibratedChannels.Add(CurrentChannelName);
                    }
                    else
                    {
                        errorChannels.Add(CurrentChannelName);
                        await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
                    }
                }
                else
                {
                    errorChannels.Add(CurrentChannelName);
                    await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
                }
            }
            // Each channel goes on its own line prefixed with "- "; ShowAsync is not awaited, so
            // Next continues while the notice is shown.
            if (calibratedChannels.Any())
            {
                StringBuilder channels = new StringBuilder();
                foreach (string channelsListItem in calibratedChannels)
                {
                    channels.AppendLine("- " + channelsListItem);
                }
                ParentViewModel.NotificationService.CreateCustomNotification(
                                        new NotificationViewModel(Resources.NotificationSetCoefficientsSuccessTitle,
                                        string.Format(Resources.NotificationSetCoefficientsSuccessMessage, channels, Device.DeviceName), true))
                                        .ShowAsync();
            }
            // The error message is formatted with the channel list alone, while the success
            // message also gets the device name.
            if (errorChannels.Any())
            {
                StringBuilder channels = new StringBuilder();
                foreach (string channelsListItem in errorChannels)
                {
                    channels.AppendLine("- " + channelsListItem);
                }
                ParentViewModel.NotificationService.CreateCustomNotification(
                                        new NotificationViewModel(Resources.NotificationSetCoefficientsErrorTitle,
                                        string.Format(Resources.NotificationSetCoefficientsErrorMessage, channels), false))
                                        .ShowAsync();
            }
        }

        #endregion

        #endregion
    }
}
