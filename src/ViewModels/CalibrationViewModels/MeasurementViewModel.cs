/*
 * Drives the measurement part of a calibration run, one channel at a time and one calibration
 * point at a time. Construction backs up and initializes the first channel. Each Next records a Y
 * value for the current point and measures its X value through a modal countdown dialog. After the
 * last point of a channel it calculates coefficients, then moves on to the next channel or to the
 * results view. Every channel-dependent value is looked up again from the calibration tree by
 * CurrentChannelName, so changing that name retargets backup, measuring and calculation. Any
 * failure ends in Cancel, which restores the device through the shared Restorer and returns to the
 * settings view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalibrationUtilityTool.Brand;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonResources.ViewModel;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Helpers;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Managers;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.Scaling;
using Calibration.Calculation;
using Calibration.Calculation.Models;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.Base;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    /// <summary>
    /// Built through the Create methods, so the DevExpress POCO proxy makes the virtual properties
    /// raise change notifications; the button flags rely on this to refresh the view.
    /// </summary>
    [POCOViewModel]
    public class MeasurementViewModel : CalibrationStepViewModel
    {
        #region -- Public properties --

        public virtual string CurrentSensorChannelInfo
        {
            get { return string.Format(Resources.CurrentSensorChannelInfoTxt, SelectedSensor.FullName, CurrentChannelName); }
        }

        public virtual string StepInfo
        {
            // Shows a one-based position: index 0 with five calibration points gives step 1 of 5.
            // It is re-raised from the CurrentCalibrationPointIndex setter.
            get { return string.Format(Resources.StepInfoTxt, (CurrentCalibrationPointIndex + 1), CurrentChannel.CalibrationAlgorithm.CalibrationPoints.Count); }
        }

        public virtual string FirstStep
        {
            get
            {
                // TCJ sensors get one text with only the channel name; the R family and every
                // other sensor also show the point value and unit, worded for the reference or the
                // measuring case.
                if (SelectedSensor.SensorName == "TCJ")
                {
                    return string.Format(Resources.FirstStepTCJReferenceSignalCaseTxt, CurrentChannelName);
                }
                else if (SelectedSensor.SensorName == "R"
                         || SelectedSensor.SensorName == "R1"
                         || SelectedSensor.SensorName == "R2"
                         || SelectedSensor.SensorName == "R3")
                {
                    return string.Format(SelectedCalibrationCase == Resources.ReferenceSignalCase ? Resources.FirstStepRReferenceSignalCaseTxt : Resources.FirstStepRMeasuringSignalCaseTxt, CurrentChannelName, CurrentCalibrationPoint.Value, SelectedSensor.Unit);
                }

                return string.Format(SelectedCalibrationCase == Resources.ReferenceSignalCase ? Resources.FirstStepReferenceSignalCaseTxt : Resources.FirstStepMeasuringSignalInputsCaseTxt, CurrentChannelName, CurrentCalibrationPoint.Value, SelectedSensor.Unit);
            }
        }

        public virtual string SecondStep
        {
            // Only the template differs for TCJ; both are filled with the Next label.
            get { return string.Format(SelectedSensor.SensorName != "TCJ" ? Resources.SecondStepTxt : Resources.SecondStepTCJTxt, Resources.Next); }
        }

        public virtual string ThirdStep
        {
            get { return string.Format(Resources.ThirdStepTCJTxt, Resources.Next); }
        }

        public virtual bool IsThirdStepVisible
        {
            // The third instruction exists only for TCJ sensors, matching the TCJ variant of
            // SecondStep.
            get { return SelectedSensor.SensorName == "TCJ"; }
        }

        public virtual string MeasuredValue
        {
            get { return string.Format(Resources.MeasuredValueTxt, SelectedSensor.Unit); }
        }

        public virtual string TargetSignalMask
        {
            get { return TargetSignalMaskSelector.GetMask(SelectedSensor); }
        }

        /// <summary>
        /// Virtual auto-properties, so when DisableUI and EnableUI set them the bound buttons
        /// update through the POCO proxy.
        /// </summary>
        public virtual bool NextButtonIsEnabled { get; set; } = true;

        public virtual bool CancelButtonIsEnabled { get; set; } = true;

        public virtual bool IsTargetSignalPanelVisible
        {
            // The user enters the target signal only in the measuring case, where GetYValue takes
            // it as the point's Y value.
            get { return SelectedCalibrationCase == Resources.MeasuringSignalCase; }
        }

        public TargetSignal TargetSignal { get; set; }

        public virtual string CalibrationImagePath
        {
            get { return CalibrationTreeSelector.GetCalibrationImagePath(SelectedSensor, SelectedCalibrationCase); }
        }

        #endregion

        #region -- Private properties --

        private Device Device { get; }
        private IOType IoType { get; }
        private string SelectedCalibrationCase { get; set; }
        private Sensor SelectedSensor { get; }

        private string _currentChannelName;

        private string SelectedChannel { get; }

        private List<string> SelectedChannels { get; }

        /// <summary>
        /// Changing the channel re-raises only the sensor/channel caption; StepInfo and FirstStep
        /// refresh when Next then resets CurrentCalibrationPointIndex.
        /// </summary>
        private string CurrentChannelName
        {
            get { return _currentChannelName; }
            set
            {
                _currentChannelName = value;
                this.RaisePropertyChanged(vm => vm.CurrentSensorChannelInfo);
            }
        }

        private CalibrationPoint CurrentCalibrationPoint
        {
            get { return CurrentChannel.CalibrationAlgorithm.CalibrationPoints[CurrentCalibrationPointIndex]; }
        }

        private int _currentCalibrationPointIndex;

        /// <summary>
        /// Ranges from 0 to the current channel's point count minus one; only Next sets it, either
        /// incrementing it or resetting it to 0.
        /// </summary>
        private int CurrentCalibrationPointIndex
        {
            get { return _currentCalibrationPointIndex; }
            set
            {
                _currentCalibrationPointIndex = value;
                this.RaisePropertyChanged(vm => vm.StepInfo);
                this.RaisePropertyChanged(vm => vm.FirstStep);
            }
        }

        private List<string> ChannelsList
        {
            get
            {
                // A non-empty explicit channel list wins; otherwise the list comes from the tree
                // for the sensor and the single selected channel. The list is rebuilt on each
                // read.
                if (SelectedChannels == null || !SelectedChannels.Any())
                {
                    return CalibrationTreeSelector.GetChannelsList(SelectedSensor, SelectedChannel);
                }
                
                return SelectedChannels;
            }
        }

        /// <summary>
        /// These lookups run on every read and key on CurrentChannelName, so after a channel switch
        /// they return the new channel's data without other bookkeeping.
        /// </summary>
        private Channel CurrentChannel
        {
            get { return CalibrationTreeSelector.GetCurrentChannel(SelectedSensor, CurrentChannelName); }
        }

        private List<ChannelSetting> ChannelSettings
        {
            get { return CalibrationTreeSelector.GetChannelSettings(SelectedSensor, CurrentChannelName); }
        }

        private List<CalibrationCoefficient> CalibrationCoefficients
        {
            get { return CalibrationTreeSelector.GetCalibrationCoefficients(SelectedSensor, CurrentChannelName); }
        }

        private string CalibrationServiceType
        {
            get { return CalibrationTreeSelector.GetCalibrationServiceType(); }
        }

        private Signal Signal
        {
            get { return CalibrationTreeSelector.GetSignal(SelectedSensor, CurrentChannelName); }
        }

        private List<CheckPoint> CheckPoints
        {
            get { return CalibrationTreeSelector.GetCheckPoints(SelectedSensor, CurrentChannelName); }
        }

        private TypeAlgorithm AlgorithmType
        {
            get { return CalibrationTreeSelector.GetTypeAlgorithm(SelectedSensor, CurrentChannelName); }
        }

        /// <summary>
        /// Milliseconds: GetSignalOnChannel waits this long before reading, and the countdown
        /// dialog shows it in seconds.
        /// </summary>
        private int Timeout
        {
            get { return CalibrationTreeSelector.GetTimeout(ChannelSettings); }
        }

        private ScalingType ScalingType
        {
            get { return CalibrationTreeSelector.GetScalingType(SelectedSensor, CurrentChannelName); }
        }

        public IDialogService SignalErrorDialogService
        {
            // Both dialog services are resolved by key from the parent's container on each access.
            get { return ParentViewModel.ServiceContainer.GetService<IDialogService>("SignalErrorDialogService"); }
        }

        public IDialogService WaitingProcessDialogService
        {
            get { return ParentViewModel.ServiceContainer.GetService<IDialogService>("MeasuringProcessDialogService"); }
        }

        private CalibrationTreeSelector CalibrationTreeSelector { get; }
        private TargetSignalMaskSelector TargetSignalMaskSelector { get; }

        #endregion

        #region -- Constructors --

        /// <summary>
        /// Marks the parent as busy, builds the tree selectors and starts on the first channel of
        /// ChannelsList. It hands the Restorer the sensor and selected channel so Cancel can undo
        /// changes, then starts the asynchronous backup and initialization.
        /// </summary>
        protected MeasurementViewModel(MainWindowViewModel parentViewModel, IOType ioType,
                                        Sensor selectedSensor, string selectedChannel, string selectedCalibrationCase)
        {
            ParentViewModel = parentViewModel;
            ParentViewModel.CalibratorInProgress = true;

            Device = ParentViewModel.Model.Device;
            IoType = ioType;
            CalibrationTreeSelector = new CalibrationTreeSelector(Device.CalibrationTree, ioType);
            TargetSignalMaskSelector = new TargetSignalMaskSelector(Device.CalibrationTree, ioType);
            SelectedSensor = selectedSensor;
            SelectedChannel = selectedChannel;
            SelectedCalibrationCase = selectedCalibrationCase;

            TargetSignal = new TargetSignal();

            // Must follow the selector and sensor assignments, since ChannelsList reads both; with
            // an empty list the name is null.
            CurrentChannelName = ChannelsList.FirstOrDefault();

            Restorer.GetInstance().Initialize(ParentViewModel.Model.Device, ioType, selectedSensor, selectedChannel);

            // Initialize is async void, so the constructor returns before the channel is prepared,
            // and the buttons stay disabled until preparation finishes.
            Initialize();
        }

        public static MeasurementViewModel Create(MainWindowViewModel parentViewModel, IOType ioType,
                                        Sensor selectedSensor, string selectedChannel, string selectedCalibrationCase)
        {
            // ViewModelSource creates the POCO proxy around the protected constructor.
            return ViewModelSource.Create(() => new MeasurementViewModel(parentViewModel, ioType, selectedSensor, selectedChannel, selectedCalibrationCase));
        }

        /// <summary>
        /// Works like the single-channel constructor, but a non-empty selectedChannels list
        /// replaces the tree's channel list in ChannelsList; the Restorer still receives only
        /// SelectedChannel.
        /// </summary>
        protected MeasurementViewModel(MainWindowViewModel parentViewModel, IOType ioType,
                                        Sensor selectedSensor, string selectedChannel, List<string> selectedChannels, string selectedCalibrationCase)
        {
            ParentViewModel = parentViewModel;
            ParentViewModel.CalibratorInProgress = true;

            Device = ParentViewModel.Model.Device;
            IoType = ioType;
            CalibrationTreeSelector = new CalibrationTreeSelector(Device.CalibrationTree, ioType);
            TargetSignalMaskSelector = new TargetSignalMaskSelector(Device.CalibrationTree, ioType);
            SelectedSensor = selectedSensor;
            SelectedChannel = selectedChannel;
            SelectedChannels = selectedChannels;
            SelectedCalibrationCase = selectedCalibrationCase;

            TargetSignal = new TargetSignal();

            CurrentChannelName = ChannelsList.FirstOrDefault();

            Restorer.GetInstance().Initialize(ParentViewModel.Model.Device, ioType, selectedSensor, SelectedChannel);

            Initialize();
        }

        public static MeasurementViewModel Create(MainWindowViewModel parentViewModel, IOType ioType,
                                        Sensor selectedSensor, string selectedChannel, List<string> selectedChannels, string selectedCalibrationCase)
        {
            return ViewModelSource.Create(() => new MeasurementViewModel(parentViewModel, ioType, selectedSensor, selectedChannel, selectedChannels, selectedCalibrationCase));
        }

        /// <summary>
        /// On failure, Cancel swaps the step content to the settings view; EnableUI still runs
        /// afterwards.
        /// </summary>
        private async void Initialize()
        {
            DisableUI();

            if (!await PrepareChannelForCalibration())
            {
                Cancel();
            }

            EnableUI();
        }

        /// <summary>
        /// Backup must succeed before initialization, so a channel is not changed here without a
        /// saved copy for the restorers.
        /// </summary>
        private async Task<bool> PrepareChannelForCalibration()
        {
            if (!await BackupChannel())
            {
                return false;
            }

            if (!await InitializeChannel())
            {
                return false;
            }

            return true;
        }

        #endregion

        #region -- Commands --

        /// <summary>
        /// Handles one calibration point per call. With three points on channels [A, B], calls one
        /// and two on A only advance the index. Call three measures A's last point, calculates A,
        /// switches to B and resets the index. After B's third point, with no channel left, the
        /// results view is shown.
        /// </summary>
        public async void Next()
        {
            DisableUI();
            bool wereAllPointsCalibrated = false;
            bool isNextChannelExist = false;

            // A failed or canceled measurement ends the session.
            if (!await StartCalibrationAsync())
            {
                Cancel();
                return;
            }

            if (!IsNextCalibrationPointExist())
            {
                wereAllPointsCalibrated = true;

                // Coefficients are calculated only once every point of the channel has its Y and X
                // values.
                if (!await CalculateCoefficientsOnChannel())
                {
                    Cancel();
                    return;
                }

                if (IsNextChannelExist())
                {
                    // Moves to the entry after the current name. The name changes before
                    // preparation because backup and initialization read ChannelSettings and
                    // CalibrationCoefficients through CurrentChannelName.
                    CurrentChannelName = ChannelsList[ChannelsList.FindIndex(item => item == CurrentChannelName) + 1];
                    isNextChannelExist = true;

                    // After a failed preparation Cancel has already swapped the view, so nothing
                    // more is done on this session.
                    if (!await PrepareChannelForCalibration())
                    {
                        Cancel();
                        return;
                    }
                }

                // The reset applies both to a new channel and to the finished last channel; in the
                // latter case the results view replaces this one right after.
                CurrentCalibrationPointIndex = 0;
            }
            else
            {
                CurrentCalibrationPointIndex++;
            }

            if (wereAllPointsCalibrated && !isNextChannelExist)
            {
                ParentViewModel.CalibrationStepContentControl = CalibrationResultsViewModel.Create(ParentViewModel, IoType, SelectedSensor, SelectedChannel, SelectedCalibrationCase);
            }
            else
            {
                // Clears the previous entry so the next point's target must be typed again; in the
                // reference case Y comes from the point itself.
                if (SelectedCalibrationCase == Resources.MeasuringSignalCase)
                {
                    TargetSignal.Value = 0;
                }

                EnableUI();
            }
        }

        private void DisableUI()
        {
            NextButtonIsEnabled = false;
            CancelButtonIsEnabled = false;
        }

        private void EnableUI()
        {
            NextButtonIsEnabled = true;
            CancelButtonIsEnabled = true;
        }

        /// <summary>
        /// Restore finishes synchronously before the in-progress flag is cleared and the settings
        /// view is shown.
        /// </summary>
        public void Cancel()
        {
            Restore();

            ParentViewModel.CalibratorInProgress = false;
            ParentViewModel.CalibrationStepContentControl = ParentViewModel.SettingsViewModel;
        }

        private void Restore()
        {
            AsyncHelper.RunSync(() => Restorer.GetInstance().Restore());
        }

        /// <summary>
        /// True unless the current name is the last entry: with [A, B, C] and B current, FindIndex
        /// gives 1, which differs from 2.
        /// </summary>
        private bool IsNextChannelExist()
        {
            return ChannelsList.FindIndex(item => item == CurrentChannelName) != ChannelsList.Count - 1;
        }

        /// <summary>
        /// Compares the current point with the last point in the channel's list; with three points,
        /// index 2 gives false, which triggers the coefficient calculation in Next.
        /// </summary>
        private bool IsNextCalibrationPointExist()
        {
            return CurrentCalibrationPoint != CurrentChannel.CalibrationAlgorithm.CalibrationPoints[CurrentChannel.CalibrationAlgorithm.CalibrationPoints.Count - 1];
        }

        /// <summary>
        /// Y is recorded first, then X is measured; a false result from either makes Next cancel.
        /// </summary>
        private async Task<bool> StartCalibrationAsync()
        {
            if (!GetYValue())
            {
                return false;
            }

            if (!await GetXValue())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Settings are saved before coefficients. An exception from either shows the
        /// initialization error notification and returns false; otherwise the coefficient backup's
        /// own result decides.
        /// </summary>
        private async Task<bool> BackupChannel()
        {
            var calibrationBackuper = CalibrationBackuper.Create(Device, CurrentChannelName, CalibrationServiceType);

            try
            {
                await calibrationBackuper.BackupChannelSettings(ChannelSettings);
                return await calibrationBackuper.BackupCalibrationCoefficients(CalibrationCoefficients);
            }
            catch (Exception)
            {
                await ShowErrorNotification();
                return false;
            }
        }

        /// <summary>
        /// Separate try blocks keep the coefficients from being initialized when the settings step
        /// throws.
        /// </summary>
        private async Task<bool> InitializeChannel()
        {
            var calibrationInitializer = CalibrationInitializer.Create(Device, CurrentChannelName, CalibrationServiceType);

            try
            {
                await calibrationInitializer.InitializeChannelSettings(ChannelSettings);
            }
            catch (Exception)
            {
                await ShowErrorNotification();
                return false;
            }

            try
            {
                await calibrationInitializer.InitializeCalibrationCoefficients(CalibrationCoefficients);
            }
            catch (Exception)
            {
                await ShowErrorNotification();
                return false;
            }

            return true;
        }

        private bool GetYValue()
        {
            // The coefficient list is indexed by the point index, so it needs at least as many
            // entries as the channel has calibration points. The reference case takes the point's
            // nominal value, the measuring case the user-entered target.
            CalibrationCoefficients[CurrentCalibrationPointIndex].YValue = SelectedCalibrationCase == Resources.ReferenceSignalCase ?
                                                                        CurrentChannel.CalibrationAlgorithm.CalibrationPoints[CurrentCalibrationPointIndex].Value :
                                                                        TargetSignal.Value;
            return true;
        }

        private async Task<bool> GetXValue()
        {
            return await ProcessSignal();
        }

        /// <summary>
        /// Loops while the user retries from the error dialog. Success returns true at once, and a
        /// failure with no signal value returns false without restoring. Cancelling the error
        /// dialog restores this channel's settings and coefficients and returns false.
        /// </summary>
        private async Task<bool> ProcessSignal()
        {
            SignalErrorViewModel signalErrorVm;

            do
            {
                var measuringProcessVm = MeasuringProcessViewModel.Create(GetSignalOnChannel, Timeout);
                // ShowDialog blocks until the dialog closes, which MeasuringProcessViewModel does
                // itself when GetSignalOnChannel completes or its Cancel runs.
                WaitingProcessDialogService.ShowDialog(new List<UICommand>(), Resources.MeasuringSignalProcessTitle, measuringProcessVm);

                if (measuringProcessVm.FuncResult)
                {
                    return true;
                }

                if (Signal.Value == null)
                {
                    return false;
                }

                // The measured value is shown to the user, whose choice in the dialog sets
                // IsCanceled for the loop condition.
                signalErrorVm = SignalErrorViewModel.Create(Signal.Value.ToString());
                SignalErrorDialogService.ShowDialog(new List<UICommand>(), Resources.Error, signalErrorVm);
            }
            while (!signalErrorVm.IsCanceled);

            var calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
            await calibrationRestorer.RestoreChannelSettings(ChannelSettings);
            await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);

            return false;
        }

        /// <summary>
        /// Runs on the thread pool from the dialog. It waits the channel's timeout, then asks the
        /// measurer for the signal at the current point index with the channel's scaling type.
        /// </summary>
        private async Task<bool> GetSignalOnChannel()
        {
            var calibrationSignalMeasurer = CalibrationSignalMeasurer.Create(Device, SelectedSensor, CurrentChannelName, IoType);
            await Task.Delay(Timeout);
            return await calibrationSignalMeasurer.GetSignal(Signal, CalibrationCoefficients, CurrentCalibrationPointIndex, ScalingType);
        }

        /// <summary>
        /// On failure this restores only the current channel; Next then calls Cancel, which also
        /// runs the shared Restorer.
        /// </summary>
        private async Task<bool> CalculateCoefficientsOnChannel()
        {
            var calibrationCalculator = CalibrationCalculator.Create(CurrentChannelName, AlgorithmType);

            if (!calibrationCalculator.CalculateCoefficients(CalibrationCoefficients, CheckPoints))
            {
                // ShowAsync is not awaited, so restoring starts while the notification is shown.
                ParentViewModel.NotificationService.CreateCustomNotification(new NotificationViewModel(Resources.NotificationCalculationErrorTitle, Resources.NotificationCalculationErrorMessage, false)).ShowAsync();
                var calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
                await calibrationRestorer.RestoreChannelSettings(ChannelSettings);
                await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fires the initialization error notification without waiting for it.
        /// </summary>
        private async Task ShowErrorNotification()
        {
            ParentViewModel.NotificationService.CreateCustomNotification(new NotificationViewModel(Resources.NotificationInitializeErrorTitle, Resources.NotificationInitializeErrorMessage, false)).ShowAsync();
        }

        #endregion

    }
}
