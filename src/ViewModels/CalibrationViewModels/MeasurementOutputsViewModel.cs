/*
 * Drives the measuring step of an output calibration, walking each channel of the selected sensor
 * through its calibration points, one press of Next at a time. On construction it picks the first
 * channel and sets up the shared Restorer. It then backs up and initializes that channel and sets
 * the signal for the first point. Each Next stores the entered target value as the current point's
 * XValue, then either moves to the following point or, after the last point, calculates
 * coefficients and prepares the next channel. Every failed stage calls Cancel, which restores the
 * device and returns to the settings view; finishing the last channel opens the results view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calibration.Calculation;
using Calibration.Calculation.Models;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.Base;
using Calibration.Configuration.CalibrationTree.Calibration;
using Calibration.Configuration.CalibrationTree.CommonSettings;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonResources.ViewModel;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Helpers;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Managers;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.Scaling;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using Device = CalibrationUtilityTool.CommonObject.Device;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    /// <summary>
    /// POCOViewModel lets ViewModelSource.Create build a runtime subclass whose virtual properties
    /// raise PropertyChanged, which is why the constructors are protected and instances come from
    /// the Create methods.
    /// </summary>
    [POCOViewModel]
    public class MeasurementOutputsViewModel : CalibrationStepViewModel
    {
        #region Properties

        #region Information Properties

        public virtual string CurrentSensorChannelInfo => string.Format(Resources.CurrentSensorChannelInfoTxt, SelectedSensor.FullName, CurrentChannelName);

        /// <summary>
        /// Shows the point position one-based against the current channel's point count; index 0 of
        /// three points reads as 1 of 3. It is re-raised whenever CurrentCalibrationPointIndex is
        /// set.
        /// </summary>
        public virtual string StepInfo => string.Format(Resources.StepInfoTxt, CurrentCalibrationPointIndex + 1, CurrentChannel.CalibrationAlgorithm.CalibrationPoints.Count);

        public virtual string FirstStep
        {
            get
            {
                // For the sensor named "TCJ" the first step asks for a reference signal instead of
                // a measured output at the current point value, and ThirdStep becomes visible.
                if (SelectedSensor.SensorName != "TCJ")
                {
                    return string.Format(Resources.FirstStepMeasuringSignalOutputsCaseTxt, CurrentChannelName, CurrentCalibrationPoint.Value, SelectedSensor.Unit);
                }
                else
                {
                    return string.Format(Resources.FirstStepTCJReferenceSignalCaseTxt, CurrentChannelName);
                }
            }
        }

        public virtual string SecondStep => string.Format(SelectedSensor.SensorName != "TCJ"
            ? Resources.SecondStepTxt
            : Resources.SecondStepTCJTxt, Resources.Next);

        public virtual string ThirdStep => Resources.ThirdStepTCJTxt;

        public virtual bool IsThirdStepVisible => SelectedSensor.SensorName == "TCJ";

        public virtual string MeasuredValue => string.Format(Resources.MeasuredValueTxt, SelectedSensor.Unit);

        public virtual string TargetSignalMask => TargetSignalMaskSelector.GetMask(SelectedSensor);

        /// <summary>
        /// Holds the value entered for the current point; GetXValue copies it into the coefficient
        /// list and Next resets it to 0 after moving on.
        /// </summary>
        public TargetSignal TargetSignal { get; set; }

        public virtual string CalibrationImagePath => CalibrationTreeSelector.GetCalibrationImagePath(SelectedSensor, SelectedCalibrationCase);

        #endregion

        #region Selected Device Properties

        private Device Device { get; }

        private IOType IoType { get; }

        private string SelectedCalibrationCase { get; set; }
        

        private Sensor SelectedSensor { get; }

        private string SelectedChannel { get; }

        private List<string> SelectedChannels { get; }

        #endregion

        #region Current Properties

        private string _currentChannelName;
        /// <summary>
        /// Setting the channel raises only CurrentSensorChannelInfo; FirstStep and StepInfo refresh
        /// through the index setter, which Next sets after changing channels.
        /// </summary>
        private string CurrentChannelName
        {
            get => _currentChannelName;
            set
            {
                _currentChannelName = value;
                this.RaisePropertyChanged(vm => vm.CurrentSensorChannelInfo);
            }
        }

        private CalibrationPoint CurrentCalibrationPoint => CurrentChannel.CalibrationAlgorithm.CalibrationPoints[CurrentCalibrationPointIndex];

        private int _currentCalibrationPointIndex;
        /// <summary>
        /// Indexes both the channel's CalibrationPoints and CalibrationCoefficients, so the two
        /// lists are used in parallel by position.
        /// </summary>
        private int CurrentCalibrationPointIndex
        {
            get => _currentCalibrationPointIndex;
            set
            {
                _currentCalibrationPointIndex = value;
                this.RaisePropertyChanged(vm => vm.StepInfo);
                this.RaisePropertyChanged(vm => vm.FirstStep);
            }
        }

        /// <summary>
        /// A non-empty explicit channel list takes precedence; otherwise the channels come from the
        /// tree for the selected sensor and channel. This needs CalibrationTreeSelector, so the
        /// constructors build it before reading this.
        /// </summary>
        private List<string> ChannelsList => SelectedChannels == null || !SelectedChannels.Any() ? 
            CalibrationTreeSelector.GetChannelsList(SelectedSensor, SelectedChannel) : SelectedChannels;

        /// <summary>
        /// Resolved from the tree by name on every read; CurrentCalibrationPoint, StepInfo and
        /// IsNextCalibrationPointExist all go through its calibration algorithm's points.
        /// </summary>
        private Channel CurrentChannel => CalibrationTreeSelector.GetCurrentChannel(SelectedSensor, CurrentChannelName);

        #endregion

        #region Tree Properties

        /// <summary>
        /// Each of these tree lookups re-queries with the current channel name on every read, so
        /// after CurrentChannelName changes they describe the new channel without any reset.
        /// </summary>
        private List<ChannelSetting> ChannelSettings => CalibrationTreeSelector.GetChannelSettings(SelectedSensor, CurrentChannelName);

        private List<ChannelSetting> ChannelSettingsToInitialize => CalibrationTreeSelector.GetChannelSettingsToInitializeForOutputs(SelectedSensor, CurrentChannelName);

        private List<CalibrationCoefficient> CalibrationCoefficients => CalibrationTreeSelector.GetCalibrationCoefficients(SelectedSensor, CurrentChannelName);

        private string CalibrationServiceType => CalibrationTreeSelector.GetCalibrationServiceType();

        private SignalSetting SignalSetting => CalibrationTreeSelector.GetSignalSetting(SelectedSensor, CurrentChannelName);

        private List<CheckPoint> CheckPoints => CalibrationTreeSelector.GetCheckPoints(SelectedSensor, CurrentChannelName);

        private TypeAlgorithm AlgorithmType => CalibrationTreeSelector.GetTypeAlgorithm(SelectedSensor, CurrentChannelName);

        private ScalingType ScalingType => CalibrationTreeSelector.GetScalingType(SelectedSensor, CurrentChannelName);

        #endregion

        #region Models

        private CalibrationTreeSelector CalibrationTreeSelector { get; }

        private TargetSignalMaskSelector TargetSignalMaskSelector { get; }

        #endregion

        #region UI Behavior

        /// <summary>
        /// Cleared while device work runs, so Next and Cancel cannot be pressed mid-operation.
        /// </summary>
        public virtual bool NextButtonIsEnabled { get; set; } = true;

        public virtual bool CancelButtonIsEnabled { get; set; } = true;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Order matters: the selectors must exist before ChannelsList is read, and
        /// CurrentChannelName must be set before Initialize, whose backup and setup read
        /// channel-dependent properties. Initialize is async void, so the constructor returns
        /// before the device work finishes.
        /// </summary>
        protected MeasurementOutputsViewModel(MainWindowViewModel parentViewModel, IOType ioType, Sensor selectedSensor, string selectedChannel, string selectedCalibrationCase)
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
            CurrentChannelName = ChannelsList.FirstOrDefault();
            Restorer.GetInstance().Initialize(ParentViewModel.Model.Device, ioType, selectedSensor, selectedChannel);
            Initialize();
        }

        public static MeasurementOutputsViewModel Create(MainWindowViewModel parentViewModel, IOType ioType, Sensor selectedSensor, string selectedChannel, string selectedCalibrationCase)
        {
            return ViewModelSource.Create(() => new MeasurementOutputsViewModel(parentViewModel, ioType, selectedSensor, selectedChannel, selectedCalibrationCase));
        }

        /// <summary>
        /// Same setup as the other constructor, but a non-empty selectedChannels list replaces the
        /// tree's channel list.
        /// </summary>
        protected MeasurementOutputsViewModel(MainWindowViewModel parentViewModel, IOType ioType, Sensor selectedSensor, string selectedChannel, List<string> selectedChannels, string selectedCalibrationCase)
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

        public static MeasurementOutputsViewModel Create(MainWindowViewModel parentViewModel, IOType ioType, Sensor selectedSensor, string selectedChannel, List<string> selectedChannels, string selectedCalibrationCase)
        {
            return ViewModelSource.Create(() => new MeasurementOutputsViewModel(parentViewModel, ioType, selectedSensor, selectedChannel, selectedChannels, selectedCalibrationCase));
        }

        #endregion

        #region Public Commands

        /// <summary>
        /// Runs with the buttons disabled; a failed backup or channel setup calls Cancel and stops
        /// before the signal is set.
        /// </summary>
        private async void Initialize()
        {
            DisableUI();
            if (!await PrepareChannelForCalibration())
            {
                Cancel();
                return;
            }
            if (!await InitializeSignal())
            {
                Cancel();
            }
            EnableUI();
        }

        /// <summary>
        /// Backup runs before initialization so the original settings and coefficients can be put
        /// back; called for the first channel from Initialize and for each later channel from Next.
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

        private async Task<bool> InitializeSignal()
        {
            if (!await SetSignalOnChannel())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// With points p0 to p2 on channels A and B: at A's p2 the coefficients are calculated, B
        /// becomes current and is backed up and initialized, the index returns to 0 and the signal
        /// for B's p0 is set; at B's p2 no channel follows, so the results view replaces this step.
        /// </summary>
        public async void Next()
        {
            DisableUI();
            bool wereAllPointsCalibrated = false;
            bool isNextChannelExist = false;
            if (!StartCalibration())
            {
                Cancel();
                return;
            }
            if (!IsNextCalibrationPointExist())
            {
                wereAllPointsCalibrated = true;
                if (!await CalculateCoefficientsOnChannel())
                {
                    Cancel();
                    return;
                }
                if (IsNextChannelExist())
                {
                    // Moves to the entry after the current one; IsNextChannelExist has already
                    // ruled out the last.
                    CurrentChannelName = ChannelsList[ChannelsList.FindIndex(item => item == CurrentChannelName) + 1];
                    isNextChannelExist = true;
                    if (!await PrepareChannelForCalibration())
                    {
                        Cancel();
                        return;
                    }
                }
                // Set after the channel switch so the raised StepInfo and FirstStep refresh
                // against the new channel.
                CurrentCalibrationPointIndex = 0;
            }
            else
            {
                CurrentCalibrationPointIndex++;
            }
            if (wereAllPointsCalibrated && !isNextChannelExist)
            {
                // Hands over the single SelectedChannel, not the channel list.
                ParentViewModel.CalibrationStepContentControl = CalibrationResultsViewModel.Create(ParentViewModel, IoType, SelectedSensor, SelectedChannel, SelectedCalibrationCase);
                return;
            }
            if (!await InitializeSignal())
            {
                Cancel();
            }
            // Cleared so the next point does not start with the previous point's entered value.
            TargetSignal.Value = 0;
            EnableUI();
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
        /// Restores the device before clearing CalibratorInProgress and switching back to the
        /// settings view.
        /// </summary>
        public void Cancel()
        {
            Restore();
            ParentViewModel.CalibratorInProgress = false;
            ParentViewModel.CalibrationStepContentControl = ParentViewModel.SettingsViewModel;
        }

        private void Restore()
        {
            // Restorer was initialized in the constructor with the device, IO type, sensor and
            // channel; RunSync lets this synchronous method run its async Restore.
            AsyncHelper.RunSync(() => Restorer.GetInstance().Restore());
        }

        #endregion

        #region Calibrate Methods

        private bool IsNextChannelExist()
        {
            // For channels A, B and C with B current, index 1 differs from 2, so a next channel
            // exists; with C current it does not.
            return ChannelsList.FindIndex(item => item == CurrentChannelName) != ChannelsList.Count - 1; 
        }

        private bool IsNextCalibrationPointExist()
        {
            // True while the current point is not the channel's last; with three points, indexes 0
            // and 1 give true and 2 gives false.
            return CurrentCalibrationPoint != CurrentChannel.CalibrationAlgorithm.CalibrationPoints[CurrentChannel.CalibrationAlgorithm.CalibrationPoints.Count - 1];
        }

        private bool StartCalibration()
        {
            if (!GetYValue())
            {
                return false;
            }
            if (!GetXValue())
            {
                return false;
            }
            return true;
        }

        private async Task<bool> BackupChannel()
        {
            // An exception from either backup shows the initialization error and yields false;
            // otherwise the coefficient backup's own result decides success.
            CalibrationBackuper calibrationBackuper = CalibrationBackuper.Create(Device, CurrentChannelName, CalibrationServiceType);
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

        private async Task<bool> InitializeChannel()
        {
            // Settings and coefficients are initialized in separate try blocks, so a failure in
            // the settings skips the coefficients.
            CalibrationInitializer calibrationInitializer = CalibrationInitializer.Create(Device, CurrentChannelName, CalibrationServiceType);
            try
            {
                await calibrationInitializer.InitializeChannelSettings(ChannelSettingsToInitialize);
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
            return true;
        }

        private bool GetXValue()
        {
            // Writes the entered target value as the X value of the coefficient at the current
            // point index.
            CalibrationCoefficients[CurrentCalibrationPointIndex].XValue = TargetSignal.Value;
            return true;
        }

        #region Work with signals

        private async Task<bool> SetSignalOnChannel()
        {
            // A new measurer is created per call for the current channel and is given the current
            // point, its index, the coefficient list and the scaling type.
            return await CalibrationSignalMeasurer.Create(Device, SelectedSensor, CurrentChannelName, IoType)
                .SetSignal(SignalSetting, CalibrationCoefficients, CurrentCalibrationPointIndex, CurrentCalibrationPoint, ScalingType);
        }

        #endregion

        private async Task<bool> CalculateCoefficientsOnChannel()
        {
            // The calculator is chosen by channel name and the channel's algorithm type and works
            // from the coefficient list and the check points.
            ICalibrationCalculator calibrationCalculator = CalibrationCalculator.Create(CurrentChannelName, AlgorithmType);
            if (!calibrationCalculator.CalculateCoefficients(CalibrationCoefficients, CheckPoints))
            {
                // On failure the notification is shown without awaiting it, the channel settings
                // and coefficients are put back through CalibrationRestorer, and false makes Next
                // cancel.
                ParentViewModel.NotificationService.CreateCustomNotification(
                    new NotificationViewModel(Resources.NotificationCalculationErrorTitle,
                        Resources.NotificationCalculationErrorMessage, isMoveable: false)).ShowAsync();
                CalibrationRestorer calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
                await calibrationRestorer.RestoreChannelSettings(ChannelSettings);
                await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
                return false;
            }
            return true;
        }

        private async Task ShowErrorNotification()
        {
            // ShowAsync is not awaited, so this returns without waiting for the notification.
            ParentViewModel.NotificationService.CreateCustomNotification(
                    new NotificationViewModel(Resources.NotificationInitializeErrorTitle, Resources.NotificationInitializeErrorMessage, isMoveable: false)).ShowAsync();
        }

        #endregion

    }

}
