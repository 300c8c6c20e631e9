/*
 * Backs the first calibration screen, where the user picks an input or output group, a sensor, a
 * channel and a calibration case from the device's calibration tree. Selections cascade through
 * the property setters. Choosing a group reloads the sensors and cases, loading sensors selects
 * the first sensor, and choosing a sensor reloads the channels and cases. The constructor starts
 * this chain. Next passes the choices to the inputs or outputs measurement view model, which
 * replaces this step in the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonResources.Converters;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Localization.Properties;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Core;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    [POCOViewModel]
    public class CalibrationSettingsViewModel : CalibrationStepViewModel
    {
        #region Fields

        /// <summary>
        /// Backing fields let the setters below raise change notification and trigger the dependent
        /// reloads themselves.
        /// </summary>
        private int _selectedInOutputIndex;
        private string _selectedSensor;
        private string _selectedChannel;
        private string _selectedCalibrationCase;

        #endregion

        #region Virtual properties
        
        public virtual string NextButtonName => Resources.Next;
        public virtual bool AreSensorsEnabled => true;
        public virtual bool AreChannelsEnabled => true;

        public virtual ImageSource AboutIcon => new BitmapToImageSourceConverter().Convert(UIThemes.Icons16Pixel.About,
            typeof(ImageSource), null, System.Globalization.CultureInfo.CurrentCulture) as ImageSource;

        public virtual List<string> InOutputs { get; set; }
        public virtual List<string> Sensors { get; set; }
        public virtual List<string> Channels { get; set; }

        /// <summary>
        /// A new list is built on each read. Its order matters: LoadCalibrationCases takes the
        /// first entry (reference signal) for inputs and the last entry (measuring signal) for
        /// outputs.
        /// </summary>
        public virtual List<string> CalibrationCases => new List<string> { Resources.ReferenceSignalCase, Resources.MeasuringSignalCase };
        public virtual bool AreCalibrationCasesVisible { get; set; }

        /// <summary>
        /// The setter has no equality check, so assigning the same value still reloads the sensors
        /// and calibration cases.
        /// </summary>
        public virtual int SelectedInOutputIndex
        {
            get { return _selectedInOutputIndex; }
            set
            {
                _selectedInOutputIndex = value;
                RaisePropertyChanged(() => SelectedInOutputIndex);
                LoadSensors();
                LoadCalibrationCases();
            }
        }

        /// <summary>
        /// With zero or one group the index carries no meaning, so the type comes from whether the
        /// tree has inputs. For example, a device with only outputs has one entry at index 0 but
        /// resolves to Outputs. With both groups, Inputs is at index 0 and Outputs at index 1, and
        /// the index is cast straight to IOType.
        /// </summary>
        private IOType IoType => InOutputs.Count <= 1 ? (Device.CalibrationTree.Inputs == null 
            ? IOType.Outputs : IOType.Inputs) : (IOType)SelectedInOutputIndex;

        /// <summary>
        /// Changing the sensor rebuilds the channel list and re-evaluates whether the calibration
        /// case choice is shown.
        /// </summary>
        public virtual string SelectedSensor
        {
            get { return _selectedSensor; }
            set
            {
                _selectedSensor = value; 
                RaisePropertyChanged(() => SelectedSensor);
                LoadChannels();
                LoadCalibrationCases();
            }
        }

        public virtual string SelectedChannel
        {
            get { return _selectedChannel; }
            set
            {
                _selectedChannel = value;
                RaisePropertyChanged(() => SelectedChannel);
            }
        }

        public virtual string SelectedCalibrationCase
        {
            get { return _selectedCalibrationCase; }
            set
            {
                _selectedCalibrationCase = value;
                RaisePropertyChanged(() => SelectedCalibrationCase);
            }
        }

        #endregion

        #region Device Properties

        /// <summary>
        /// Set once in the constructor, before LoadInOutputs runs, because every loader reads its
        /// calibration tree.
        /// </summary>
        private Device Device { get; }
        public virtual string DeviceName => Device.DeviceName;
        public virtual string DeviceAddress => string.Format(Resources.Address, Device.DeviceCommunication.Address);
        public virtual string DeviceId => string.Format(Resources.DeviceId, Device.DeviceId);

        #endregion

        public virtual bool NextButtonIsEnabled { get; set; } = true;
        public virtual bool CancelButtonIsEnabled { get; set; } = true;

        #region Ctor

        /// <summary>
        /// Clears the parent's in-progress flag, then sets the parent and the device before
        /// LoadInOutputs starts the selection cascade.
        /// </summary>
        protected CalibrationSettingsViewModel(MainWindowViewModel parentViewModel)
        {
            parentViewModel.CalibratorInProgress = false;
            ParentViewModel = parentViewModel;
            Device = ParentViewModel.Model.Device;

            LoadInOutputs();
        }

        /// <summary>
        /// ViewModelSource builds the DevExpress POCO subclass that adds change notification to the
        /// virtual auto-properties.
        /// </summary>
        public static CalibrationSettingsViewModel Create(MainWindowViewModel parentViewModel)
        {
            return ViewModelSource.Create(() => new CalibrationSettingsViewModel(parentViewModel));
        }

        #endregion

        #region Methods

        private void LoadInOutputs()
        {
            InOutputs = new List<string>();
            if (Device.CalibrationTree.Inputs != null) InOutputs.Add(Device.CalibrationTree.Inputs.Name);

            if(Device.CalibrationTree.Outputs != null) InOutputs.Add(Device.CalibrationTree.Outputs.Name);

           // Setting the index, even to its current value, fires LoadSensors and
           // LoadCalibrationCases, so the sensor, channel and case are filled in before the
           // constructor returns.
           SelectedInOutputIndex = 0;
        }

        private void LoadSensors()
        {
            switch (IoType)
            {
                case IOType.Inputs:
                    Sensors = Device.CalibrationTree.Inputs.Sensors.Select(sensor => sensor.FullName).ToList();
                    break;
                case IOType.Outputs:
                    Sensors = Device.CalibrationTree.Outputs.Sensors.Select(sensor => sensor.FullName).ToList();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(IoType), IoType, null);
            }

            // Picks the first sensor, or null if the group has none. This in turn reloads the
            // channels through the SelectedSensor setter.
            SelectedSensor = Sensors.FirstOrDefault();
        }

        private void LoadChannels()
        {
            switch (IoType)
            {
                case IOType.Inputs:
                    var inputSensor = Device.CalibrationTree.Inputs.Sensors.FirstOrDefault(sensor => sensor.FullName == SelectedSensor);
                    // If no sensor matches, the null-conditionals leave Channels null instead of
                    // throwing.
                    var inputChannels = inputSensor?.Channels.Select(channel => channel.ChannelName.FullName).ToList();
                    // The all-channels entry always sits at index 0, ahead of the sensor's own
                    // channel names.
                    inputChannels?.Insert(0, Resources.AllChannels);
                    Channels = inputChannels;
                    break;
                case IOType.Outputs:
                    var outputSensor = Device.CalibrationTree.Outputs.Sensors.FirstOrDefault(sensor => sensor.FullName == SelectedSensor);
                    var outputChannels = outputSensor?.Channels.Select(channel => channel.ChannelName.FullName).ToList();
                    outputChannels?.Insert(0, Resources.AllChannels);
                    Channels = outputChannels;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(IoType), IoType, null);
            }

            // Keeps the previous channel when the new sensor has one with the same name. Otherwise
            // the first entry, normally all channels, is selected.
            if (SelectedChannel != null && Channels != null && Channels.Any(channel => channel == SelectedChannel)) return;

            SelectedChannel = Channels?.FirstOrDefault();
        }

        private void LoadCalibrationCases()
        {
            // Outputs hide the case choice and fix it to the measuring signal case.
            if (IoType == IOType.Outputs)
            {
                AreCalibrationCasesVisible = false;
                SelectedCalibrationCase = CalibrationCases.Last();
            }
            else
            {
                // With no sensor selected the choice is shown. A sensor whose SensorName is "TCJ"
                // hides it, while an unmatched sensor leaves it visible because null differs from
                // "TCJ".
                if (string.IsNullOrEmpty(SelectedSensor)) AreCalibrationCasesVisible = true;
                else
                {
                    var baseSensor = Device.CalibrationTree.Inputs.Sensors.FirstOrDefault(s => s.FullName == SelectedSensor);

                    AreCalibrationCasesVisible = baseSensor?.SensorName != "TCJ";
                }

                // Inputs fall back to the reference signal case whenever the group or sensor
                // changes, discarding the earlier choice.
                SelectedCalibrationCase = CalibrationCases.FirstOrDefault();
            }
        }

        public void Cancel()
        {
            // Clears the hosted step before closing the parent window.
            ParentViewModel.CalibrationStepContentControl = null;
            ParentViewModel.Close();
        }

        public async void Next()
        {
            switch (IoType)
            {
                case IOType.Inputs:
                    // A sensor name with no match passes null as the sensor to the measurement
                    // view model.
                    var baseInput = Device.CalibrationTree.Inputs.Sensors.FirstOrDefault(s => s.FullName == SelectedSensor);

                    ParentViewModel.CalibrationStepContentControl = MeasurementViewModel.Create(ParentViewModel, IoType,
                        baseInput, SelectedChannel, SelectedCalibrationCase);
                    break;
                case IOType.Outputs:
                    var baseOutput = Device.CalibrationTree.Outputs.Sensors.FirstOrDefault(s => s.FullName == SelectedSensor);

                    ParentViewModel.CalibrationStepContentControl = MeasurementOutputsViewModel.Create(ParentViewModel, IoType,
                        baseOutput, SelectedChannel, SelectedCalibrationCase);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(IoType), IoType, null);
            }
        }
        #endregion
    }
}
