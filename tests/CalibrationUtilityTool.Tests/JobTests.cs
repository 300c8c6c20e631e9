// One test for each job the technician runs, through the real view models on the device stand-in.
using System.ComponentModel;
using System.Globalization;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.ContainerSystem;
using Calibration.Configuration.Communications;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.ViewModels.CalibrationViewModels;
using CalibrationUtilityTool.CommonResources.ViewModel;
using Xunit;

namespace CalibrationUtilityTool.Tests
{
    public class JobTests
    {
        private const string TCJ = "TCJ (cold junction temperature)";
        private const string R = "R (resistance thermometer)";
        private const int ModeChannel1 = 512, ModeChannel2 = 528, OutputSignal = 768, OutputMode = 770;

        private static double Pt100(double t) => 100 * (1 + 3.9083e-3 * t - 5.775e-7 * t * t);

        private static T Start<T>(Rig rig, int inOut, string sensor, string channel, string calibrationCase = null)
        {
            var settings = rig.Main.SettingsViewModel;
            settings.SelectedInOutputIndex = inOut;
            settings.SelectedSensor = sensor;
            settings.SelectedChannel = channel;
            if (calibrationCase != null)
            {
                settings.SelectedCalibrationCase = calibrationCase;
            }
            settings.Next();
            return (T)(object)rig.Step;
        }

        private static void PressNext(Rig rig, dynamic step, Action<Rig> before = null)
        {
            rig.PumpUntil(() => step.NextButtonIsEnabled);
            before?.Invoke(rig);
            step.Next();
        }

        /// <summary>Calibrates all channels of the R sensor, the device reading the given temperatures.</summary>
        private static void CalibrateR(Rig rig, string calibrationCase = null, double typed = 0)
        {
            CalibrateRFrom(rig, Start<MeasurementViewModel>(rig, 0, R, Resources.AllChannels, calibrationCase), typed);
        }

        private static void CalibrateRFrom(Rig rig, MeasurementViewModel step, double typed = 0, ushort[] registers = null)
        {
            foreach (var register in registers ?? new ushort[] { 260, 262 })
            {
                foreach (var t in new[] { 2.5, 102.5, 202.5 })
                {
                    PressNext(rig, step, r => { r.Device.WriteFloat(register, (float)t); step.TargetSignal.Value = typed; });
                }
            }
            rig.PumpUntil(() => rig.Step is CalibrationResultsViewModel);
        }

        [Fact]
        public void Settings_lists_cascade_from_the_tree_and_Next_and_Cancel_lead_on()
        {
            using var rig = new Rig();
            var settings = rig.Main.SettingsViewModel;
            var changed = new List<string>();
            ((INotifyPropertyChanged)settings).PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            Assert.Same(settings, rig.Step);
            Assert.Equal(new[] { "Inputs", "Outputs" }, settings.InOutputs);
            Assert.Equal(new[] { TCJ, R }, settings.Sensors);
            Assert.Equal(new[] { Resources.AllChannels, "Channel 1", "Channel 2" }, settings.Channels);
            Assert.False(settings.AreCalibrationCasesVisible);
            settings.SelectedSensor = R;
            Assert.True(settings.AreCalibrationCasesVisible);

            settings.SelectedInOutputIndex = 1;
            Assert.Contains("Sensors", changed);
            Assert.Equal(new[] { "I (current output)" }, settings.Sensors);
            Assert.Equal(new[] { Resources.AllChannels, "Output 1" }, settings.Channels);
            Assert.Equal(Resources.MeasuringSignalCase, settings.SelectedCalibrationCase);

            ((dynamic)settings).NextCommand.Execute(null);
            Assert.IsAssignableFrom<MeasurementOutputsViewModel>(rig.Step);
            Assert.True(rig.Main.CalibratorInProgress);

            settings.Cancel();
            Assert.Null(rig.Step);
            Assert.True(rig.Window.Closed);
        }

        [Fact]
        public void Input_calibration_measures_each_point_and_shows_the_coefficients()
        {
            using var rig = new Rig();
            rig.Device.Registers[ModeChannel1] = 7;
            var step = Start<MeasurementViewModel>(rig, 0, R, Resources.AllChannels);
            rig.PumpUntil(() => step.NextButtonIsEnabled);
            Assert.Equal(5, rig.Device.Registers[ModeChannel1]);
            Assert.Equal(1f, rig.Device.ReadCoefficient(0x822));

            CalibrateRFrom(rig, step);

            var results = (CalibrationResultsViewModel)rig.Step;
            foreach (var channel in rig.Tree.Inputs.Sensors[1].Channels)
            {
                var c = channel.CalibrationAlgorithm.CalibrationCoefficients;
                Assert.Equal(Pt100(102.5), c[1].XValue, 3);
                for (var i = 0; i < 3; i++)
                {
                    var x = c[i].XValue;
                    Assert.Equal(channel.CalibrationAlgorithm.CalibrationPoints[i].Value,
                        (double)c[0].Value + (double)c[1].Value * x + (double)c[2].Value * x * x, 6);
                }
            }
            Assert.Equal(2, results.Coefficients.Count);
            Assert.Equal(Math.Round((double)rig.Tree.Inputs.Sensors[1].Channels[0].CalibrationAlgorithm.CalibrationCoefficients[0].Value, 3),
                results.Coefficients[0].Coefficient1.Value);
            Assert.True(results.IsCoefficient3ColumnVisible);
        }

        [Fact]
        public void Input_calibration_in_the_measuring_case_takes_the_typed_target_as_Y()
        {
            using var rig = new Rig();
            CalibrateR(rig, Resources.MeasuringSignalCase, 99.5);
            var coefficients = rig.Tree.Inputs.Sensors[1].Channels[1].CalibrationAlgorithm.CalibrationCoefficients;
            Assert.All(coefficients, c => Assert.Equal(99.5, c.YValue));
        }

        [Fact]
        public void Output_calibration_sets_each_scaled_point_and_fits_the_typed_values()
        {
            using var rig = new Rig();
            var step = Start<MeasurementOutputsViewModel>(rig, 1, "I (current output)", Resources.AllChannels);
            rig.PumpUntil(() => step.NextButtonIsEnabled);
            Assert.Equal(2, rig.Device.Registers[OutputMode]);
            Assert.Equal(0f, rig.Device.ReadFloat(OutputSignal));

            PressNext(rig, step, r => step.TargetSignal.Value = 4.05);
            rig.PumpUntil(() => rig.Device.ReadFloat(OutputSignal) == 100f);
            PressNext(rig, step, r => step.TargetSignal.Value = 20.1);
            rig.PumpUntil(() => rig.Step is CalibrationResultsViewModel);

            var c = rig.Tree.Outputs.Sensors[0].Channels[0].CalibrationAlgorithm.CalibrationCoefficients;
            Assert.Equal(20.0, c[1].YValue);
            Assert.Equal(16 / 16.05, (double)c[1].Value, 9);
            Assert.Equal(4 - 4.05 * 16 / 16.05, (double)c[0].Value, 9);

            // The device stops answering before the next point's signal is set: the step cancels.
            step = Start<MeasurementOutputsViewModel>(rig, 1, "I (current output)", Resources.AllChannels);
            PressNext(rig, step, r => { r.Device.Dispose(); step.TargetSignal.Value = 4.05; });
            rig.PumpUntil(() => rig.Step is CalibrationSettingsViewModel);
        }

        [Fact]
        public void Results_write_good_coefficients_and_open_signal_checking_which_restores_on_Next()
        {
            using var rig = new Rig();
            rig.Device.Registers[ModeChannel2] = 9;
            CalibrateR(rig);
            var results = (CalibrationResultsViewModel)rig.Step;

            results.Next();
            rig.PumpUntil(() => rig.Step is SignalCheckingViewModel);
            var applying = Assert.Single(rig.Dialogs["ApplyingCoefficientsDialogService"].Shown);
            Assert.IsAssignableFrom<ApplyingCoefficientsViewModel>(applying);
            var coefficients = rig.Tree.Inputs.Sensors[1].Channels[1].CalibrationAlgorithm.CalibrationCoefficients;
            Assert.Equal((float)(double)coefficients[0].Value, rig.Device.ReadCoefficient(0x841));
            Assert.Equal((float)(double)coefficients[1].Value, rig.Device.ReadCoefficient(0x842));
            Assert.Contains(rig.Notifications.Shown, n => n.Message.Contains("Channel 2"));

            var checking = (SignalCheckingViewModel)rig.Step;
            // Channel 1 gets no answer; channel 2's reading still lands in its own row.
            ((ModbusCommunication)rig.Tree.Inputs.Sensors[1].Channels[0].Signal.Communication).Register = 65535;
            rig.Device.WriteFloat(262, 55.5f);
            rig.PumpUntil(() => checking.Signals[1].Signal.Value == 55.5.ToString());
            Assert.NotEqual(55.5.ToString(), checking.Signals[0].Signal.Value);
            Assert.Equal(5, rig.Device.Registers[ModeChannel2]);
            checking.Next();
            rig.PumpUntil(() => rig.Step is CalibrationSettingsViewModel, 15000);
            Assert.Equal(9, rig.Device.Registers[ModeChannel2]);
            Assert.False(rig.Main.CalibratorInProgress);
        }

        [Fact]
        public void Results_offer_a_channel_out_of_its_error_band_for_recalibration()
        {
            using var rig = new Rig();
            CalibrateR(rig);
            var results = (CalibrationResultsViewModel)rig.Step;
            rig.Tree.Inputs.Sensors[1].Channels[0].CalibrationAlgorithm.CalibrationCoefficients[0].Value = 7.0;
            rig.Dialogs["RecalibrationDialogService"].Answer = vm => ((RecalibrationViewModel)vm).Recalibrate();

            results.Next();
            var offer = (RecalibrationViewModel)Assert.Single(rig.Dialogs["RecalibrationDialogService"].Shown);
            Assert.Equal("- Channel 1", offer.Channels);
            var again = Assert.IsAssignableFrom<MeasurementViewModel>(rig.Step);
            Assert.Contains("Channel 1", again.CurrentSensorChannelInfo);
            Assert.Equal(0f, rig.Device.ReadCoefficient(0x821));
        }

        [Fact]
        public void Cancel_restores_settings_and_coefficients_and_keeps_what_was_written()
        {
            using var rig = new Rig();
            rig.Device.Registers[ModeChannel1] = 7;
            rig.Device.Coefficients[0x822] = new ushort[] { 0x3F80, 0x4000 }; // 1.0019531f
            var step = Start<MeasurementViewModel>(rig, 0, R, "Channel 1");
            PressNext(rig, step, r => r.Device.WriteFloat(260, 2.5f));
            rig.PumpUntil(() => step.NextButtonIsEnabled);
            Assert.Equal(5, rig.Device.Registers[ModeChannel1]);

            step.Cancel();
            Assert.Equal(7, rig.Device.Registers[ModeChannel1]);
            Assert.Equal(1.0019531f, rig.Device.ReadCoefficient(0x822));
            Assert.Same(rig.Main.SettingsViewModel, rig.Step);

            // Cancel in signal checking keeps the coefficients just written ...
            CalibrateRFrom(rig, Start<MeasurementViewModel>(rig, 0, R, "Channel 1"), registers: new ushort[] { 260 });
            ((CalibrationResultsViewModel)rig.Step).Next();
            rig.PumpUntil(() => rig.Step is SignalCheckingViewModel);
            float[] Channel1Coefficients() => new[] { 0x821, 0x822, 0x823 }.Select(rig.Device.ReadCoefficient).ToArray();
            var written = Channel1Coefficients();
            Assert.NotEqual(1.0019531f, written[1]);
            ((SignalCheckingViewModel)rig.Step).Cancel();
            Assert.Equal(7, rig.Device.Registers[ModeChannel1]);
            Assert.Equal(written, Channel1Coefficients());

            // ... and a second calibration in the same run, canceled, puts them back.
            step = Start<MeasurementViewModel>(rig, 0, R, "Channel 1");
            rig.PumpUntil(() => step.NextButtonIsEnabled);
            Assert.Equal(1f, rig.Device.ReadCoefficient(0x822));
            step.Cancel();
            Assert.Equal(written, Channel1Coefficients());
        }

        [Fact]
        public void A_signal_error_shows_the_device_value_and_Repeat_measures_again_Cancel_ends()
        {
            using var rig = new Rig();
            var errors = rig.Dialogs["SignalErrorDialogService"];
            var infos = new List<string>();
            var step = Start<MeasurementViewModel>(rig, 0, TCJ, "Channel 1");
            rig.Device.Registers[256] = 0x7FC0;
            rig.Device.Registers[257] = 5;
            errors.Answer = vm =>
            {
                var error = (SignalErrorViewModel)vm;
                infos.Add(error.AdditionalInfo);
                rig.Device.WriteFloat(256, 24.75f);
                error.Repeat();
            };
            PressNext(rig, step);
            rig.PumpUntil(() => rig.Step is CalibrationResultsViewModel);
            Assert.Contains("Error 5", Assert.Single(infos));
            var t0 = rig.Tree.Inputs.Sensors[0].Channels[0].CalibrationAlgorithm.CalibrationCoefficients[0];
            Assert.Equal(24.75, t0.XValue);
            Assert.Equal(0.25, (double)t0.Value, 6);

            step = Start<MeasurementViewModel>(rig, 0, TCJ, "Channel 1");
            rig.Device.Registers[256] = 0x7FC0;
            errors.Answer = vm => ((SignalErrorViewModel)vm).Cancel();
            PressNext(rig, step);
            rig.PumpUntil(() => rig.Step is CalibrationSettingsViewModel);
            Assert.Equal(2, errors.Shown.Count);
        }

        private static void FactoryCalibration(Rig rig)
        {
            rig.Main.FactoryCalibration();
            var step = Assert.IsAssignableFrom<FactoryCalibrationViewModel>(rig.Step);
            ((dynamic)step).DoCalibrationCommand.Execute(null);
            rig.PumpUntil(() => rig.Step is SignalCheckingViewModel);
        }

        [Fact]
        public void Factory_calibration_writes_TCJ_offsets_whatever_sensor_the_settings_show()
        {
            using var rig = new Rig();
            rig.Main.SettingsViewModel.SelectedInOutputIndex = 1;
            rig.Device.Coefficients[0x821] = new ushort[] { 0x3F80, 0x4000 }; // 1.0019531f
            rig.Device.WriteFloat(256, 23f);
            rig.Device.WriteFloat(258, 27.5f);

            FactoryCalibration(rig);
            Assert.Equal(2f, rig.Device.ReadCoefficient(0x421));
            Assert.Equal(-2.5f, rig.Device.ReadCoefficient(0x441));
            Assert.Equal(1.0019531f, rig.Device.ReadCoefficient(0x821));

            // With TCJ selected, only the chosen channel.
            ((SignalCheckingViewModel)rig.Step).Next();
            rig.PumpUntil(() => rig.Step is CalibrationSettingsViewModel, 15000);
            var settings = rig.Main.SettingsViewModel;
            settings.SelectedInOutputIndex = 0;
            settings.SelectedChannel = "Channel 1";
            rig.Device.WriteFloat(256, 24f);
            FactoryCalibration(rig);
            Assert.Equal(1f, rig.Device.ReadCoefficient(0x421));
            Assert.Equal(-2.5f, rig.Device.ReadCoefficient(0x441));

            // A channel with two points has both measured before its coefficients are calculated.
            ((SignalCheckingViewModel)rig.Step).Cancel();
            var algorithm = rig.Tree.Inputs.Sensors[0].Channels[0].CalibrationAlgorithm;
            algorithm.Type = "Linear";
            algorithm.CalibrationPoints.Add(new CalibrationPoint { Value = 50 });
            algorithm.CalibrationCoefficients.Add(new CalibrationCoefficient { Name = "T1", DefaultValue = 1.0, Error = 5,
                AccessRule = new ContainerSystemParameter { Type = "Container system rule", AccessParameter = new AccessParameter { AccessCode = new AccessCode { Param1 = 1, Param2 = 1, Param3 = 2 } } } });
            var readings = new Queue<float>(new[] { 23f, 43f });
            rig.Dialogs["MeasuringProcessDialogService"].Answer = vm => { if (vm is MeasuringProcessViewModel) rig.Device.WriteFloat(256, readings.Dequeue()); };
            FactoryCalibration(rig);
            Assert.Equal(-3.75f, rig.Device.ReadCoefficient(0x421));
            Assert.Equal(1.25f, rig.Device.ReadCoefficient(0x422));
        }

        [Fact]
        public void The_coefficients_table_is_read_from_the_device()
        {
            using var rig = new Rig();
            foreach (var id in new[] { 0x421, 0x441, 0x821, 0x822, 0x823, 0x841, 0x842, 0x843 })
            {
                rig.Device.Coefficients[id] = new ushort[] { 0x4000, (ushort)id }; // just above 2
            }
            var task = rig.Main.CalibrationCoefficients();
            rig.PumpUntil(() => task.IsCompleted);

            var table = rig.Main.CoefficientsViewModel.CalibrationParameters;
            Assert.True(rig.Main.CoefficientsViewModel.IsVisible);
            Assert.Equal(new[] { Resources.Channels, "TCJ T0", "R A0", "R A1", "R A2" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("Channel 2", table.Rows[1][0]);
            Assert.Equal(((double)(decimal)BitConverter.Int32BitsToSingle(0x40000842)).ToString(), table.Rows[1]["R A1"]);

            // A sensor lacking a channel, or with none, leaves its cells empty; no sensors, no rows.
            rig.Tree.Inputs.Sensors[1].Channels.RemoveAt(1);
            rig.Tree.Inputs.Sensors.Add(new Sensor { FullName = "E", SensorName = "E", Channels = new List<Channel>() });
            rig.Await(rig.Main.CalibrationCoefficients());
            table = rig.Main.CoefficientsViewModel.CalibrationParameters;
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(DBNull.Value, table.Rows[1]["R A1"]);
            rig.Main.SettingsViewModel.SelectedInOutputIndex = 1;
            rig.Tree.Outputs.Sensors.Clear();
            rig.Await(rig.Main.CalibrationCoefficients());
            Assert.Empty(rig.Main.CoefficientsViewModel.CalibrationParameters.Rows);
        }

        [Fact]
        public void The_command_line_sets_the_culture_and_keeps_the_options()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                var options = MainModel.ParseCommandLine(new[] { "-l", "ru-RU", "-e", "-p", "secret" });
                Assert.Equal("ru-RU", options.Localization);
                Assert.True(options.IsEmbedded);
                Assert.Equal("secret", options.Password);
                Assert.Equal("ru-RU", CultureInfo.CurrentUICulture.Name);
                Assert.False(MainModel.ParseCommandLine(new string[0]).IsEmbedded);
            }
            finally
            {
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
        }
    }
}
