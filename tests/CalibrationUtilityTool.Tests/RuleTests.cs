// The rules, branches and error paths that the jobs rest on.
using System.Globalization;
using Calibration.Calculation;
using Calibration.Calculation.Models;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.ContainerSystem;
using Calibration.Configuration.Communications;
using CalibrationUtilityTool.CommonObject.Exceptions;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Managers;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.Scaling;
using CalibrationUtilityTool.Services;
using CalibrationUtilityTool.ViewModels.CalibrationViewModels;
using DevExpress.Mvvm;
using Xunit;

namespace CalibrationUtilityTool.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The tests read Error as the tolerance around DefaultValue. The initializer shows it back
        /// as the MaxError text, and the data below is picked so that some values lie within it and
        /// others do not.
        /// </summary>
        private static CalibrationCoefficient Coefficient(string name, double value, double defaultValue, double error) =>
            new CalibrationCoefficient { Name = name, Value = value, DefaultValue = defaultValue, Error = error };

        private static ChannelSetting Setting(string name, ushort register, uint length = 1, object value = null) =>
            new ChannelSetting { Name = name, Value = value, DefaultValue = 4, ValueType = "uint16_T", Communication = new ModbusCommunication { Id = register, Register = register, Length = length } };

        [Fact]
        public void Target_signal_mask_follows_value_type_and_accuracy()
        {
            using var rig = new Rig();
            var inputs = new TargetSignalMaskSelector(rig.Tree, IOType.Inputs);
            var outputs = new TargetSignalMaskSelector(rig.Tree, IOType.Outputs);
            var tcj = rig.Tree.Inputs.Sensors[0];
            var r = rig.Tree.Inputs.Sensors[1];
            // Sensor 0 gives two decimals and sensor 1 gives three, so the mask follows each
            // sensor's own accuracy.
            Assert.Equal("N2", inputs.GetMask(tcj));
            Assert.Equal("N3", inputs.GetMask(r));
            Assert.Equal("N3", outputs.GetMask(rig.Tree.Outputs.Sensors[0]));
            // An accuracy of zero yields "N3", not "N0", so zero does not mean zero decimals.
            tcj.Accuracy = 0;
            Assert.Equal("N3", inputs.GetMask(tcj));
            tcj.Channels[0].Signal.ValueType = "UInteger";
            // An integer signal gets the plain "D" mask whatever the accuracy. The value type
            // "uint16_T" is not one the selector maps, so it throws.
            Assert.Equal("D", inputs.GetMask(tcj));
            tcj.Channels[0].Signal.ValueType = "uint16_T";
            Assert.Throws<ArgumentOutOfRangeException>(() => inputs.GetMask(tcj));
        }

        [Fact]
        public void Channel_coefficients_fill_one_to_three_slots_rounded_in_any_culture()
        {
            // The current culture is process-wide, so the finally block must restore it. Otherwise
            // later tests would format numbers with a comma.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // The ru-RU culture uses a comma as its decimal separator. This makes
                // culture-dependent formatting visible in the MaxError text.
                CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
                var list = new List<CalibrationCoefficient> { Coefficient("A0", 1.23456, 1, 0.5), Coefficient("A1", 2.0, 1, 0.5), Coefficient("A2", 3.0, 3, 0.5) };
                // The last argument is the number of decimals, so with 3 the value 1.23456 becomes
                // 1.235. A single coefficient fills only the first slot and leaves the others
                // null.
                var one = ChannelCoefficientsInitializer.Initialize(list.Take(1).ToList(), "Channel 1", 3);
                Assert.Equal(1.235, one.Coefficient1.Value);
                Assert.Equal("A0", one.Coefficient1.Name);
                Assert.True(one.Coefficient1.IsValid);
                Assert.Null(one.Coefficient2);
                // With 0 decimals, 1.23456 rounds to 1. A1 (value 2, default 1, error 0.5) lies 1
                // away from its default and is marked invalid. A0 lies about 0.23 away and stays
                // valid.
                var three = ChannelCoefficientsInitializer.Initialize(list, "Channel 1", 0);
                Assert.Equal(1, three.Coefficient1.Value);
                Assert.False(three.Coefficient2.IsValid);
                Assert.Equal("0,5", three.Coefficient2.MaxError);
                Assert.Equal(3, three.Coefficient3.Value);
                // Two coefficients fill two slots, so the third stays null.
                Assert.Null(ChannelCoefficientsInitializer.Initialize(list.Take(2).ToList(), "Channel 1", 1).Coefficient3);
                Assert.Throws<ArgumentOutOfRangeException>(() => ChannelCoefficientsInitializer.Initialize(new List<CalibrationCoefficient>(), "Channel 1", 3));
                list.Add(Coefficient("A3", 0, 0, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => ChannelCoefficientsInitializer.Initialize(list, "Channel 1", 3));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Calculated_coefficient_reports_its_error_text_when_invalid()
        {
            var coefficient = new CalculatedCoefficient { MaxError = "0.1", ChannelName = "Channel 2", IsValid = false };
            // The "Value" indexer returns the formatted error text, with MaxError first and the
            // channel name second. A binding that asks for the property's error gets this text.
            Assert.Equal(string.Format(Resources.CoefficientErrorToolTip, "0.1", "Channel 2"), coefficient["Value"]);
            Assert.Contains("Channel 2", coefficient.Error);
            coefficient.IsValid = true;
            // Once the coefficient is valid, Error is the empty string rather than null.
            Assert.Equal(string.Empty, coefficient.Error);
        }

        [Fact]
        public void Container_system_access_code_selects_the_coefficient_and_keeps_fractions()
        {
            using var rig = new Rig();
            var service = new ContainerSystemCalibrationService(rig.Main.Model.Device);
            var coefficient = Coefficient("K", 1.0023, 0, 1);
            // The access code picks which device register the coefficient goes to. The assertions
            // show that this code leads to 0x0443.
            coefficient.AccessRule = new ContainerSystemParameter { AccessParameter = new AccessParameter { AccessCode = new AccessCode { Param1 = 65, Param2 = 34, Param3 = 35 } } };

            rig.Await(service.SetDataAsync(new[] { coefficient }));
            Assert.True(coefficient.WasSet);
            // The register holds a single-precision value, so the check compares against a float.
            Assert.Equal(1.0023f, rig.Device.ReadCoefficient(0x0443));
            // Value is cleared first, so the next assertion can only pass if the read wrote the
            // value back.
            coefficient.Value = null;
            rig.Await(service.ReadDataAsync(new[] { coefficient }));
            // The value comes back as exactly the double 1.0023, not as the float widened to
            // double, so the read does not keep the float's extra digits.
            Assert.Equal(1.0023, coefficient.Value);

            rig.Device.Dispose();
            Assert.Equal("K", Assert.Throws<CalibrationServiceException>(() => rig.Await(service.BackupDataAsync(new[] { coefficient }))).AdditionalData);
        }

        [Fact]
        public void Channel_settings_service_names_the_parameters_the_device_refused()
        {
            using var rig = new Rig();
            var service = new ChannelSettingsService(rig.Main.Model.Device);
            var good = Setting("Mode", 512);
            var refused = Setting("Beyond the registers", 65535, 2);

            // The refused setting makes the whole call throw. Even so, the good setting in the
            // same batch still gets its default of 4.
            var init = Assert.Throws<ChannelSettingsServiceException>(() => rig.Await(service.InitializeChannelSettingsAsync(new[] { good, refused })));
            Assert.Equal("Beyond the registers", init.AdditionalData);
            Assert.Equal(4, rig.Device.Registers[512]);

            var backup = Assert.Throws<ChannelSettingsServiceException>(() => rig.Await(service.BackupChannelSettingsAsync(new[] { good, refused })));
            Assert.Equal("Beyond the registers", backup.AdditionalData);
            // The backup keeps the read register as a long, so the comparison uses 4L.
            Assert.Equal(4L, good.BackupValue);

            good.BackupValue = refused.BackupValue = 5;
            // Both settings get a backup value of 5 to restore. The refused one makes the call
            // throw, yet the good register still ends up at 5.
            var restore = Assert.Throws<ChannelSettingsServiceException>(() => rig.Await(service.RestoreChannelSettingsAsync(new[] { good, refused })));
            Assert.Equal("Beyond the registers", restore.AdditionalData);
            Assert.Equal(5, rig.Device.Registers[512]);
        }

        [Fact]
        public void Managers_report_a_silent_device_as_their_comments_say()
        {
            using var rig = new Rig(deviceRunning: false);
            var device = rig.Main.Model.Device;
            var coefficients = rig.Tree.Inputs.Sensors[0].Channels[0].CalibrationAlgorithm.CalibrationCoefficients;
            const string type = "Container system rule";

            Assert.Throws<CalibrationServiceException>(() => rig.Await(CalibrationBackuper.Create(device, "Channel 1", type).BackupCalibrationCoefficients(coefficients)));
            Assert.Throws<CalibrationServiceException>(() => rig.Await(CalibrationInitializer.Create(device, "Channel 1", type).InitializeCalibrationCoefficients(coefficients)));
            Assert.Throws<CalibrationServiceException>(() => rig.Await(CalibrationReader.Create(device, "Channel 1", type).ReadCalibrationCoefficients(coefficients)));
            // Of the coefficient managers, only the setter reports failure by returning false
            // instead of throwing. The restorer also completes without an exception.
            Assert.False(rig.Await(CalibrationSetter.Create(device, "Channel 1", type).SetCalibrationCoefficients(coefficients)));
            rig.Await(CalibrationRestorer.Create(device, "Channel 1", type).RestoreCalibrationCoefficients(coefficients));

            var settings = rig.Tree.Inputs.Sensors[0].Channels[0].Settings;
            // Each setting is given a backup value, so the restore below has something to write
            // and fails only on the device.
            settings.ForEach(setting => setting.BackupValue = setting.DefaultValue);
            Assert.Throws<ChannelSettingsServiceException>(() => rig.Await(CalibrationInitializer.Create(device, "Channel 1", type).InitializeChannelSettings(settings)));
            Assert.Throws<ChannelSettingsServiceException>(() => rig.Await(new ChannelSettingsService(device).RestoreChannelSettingsAsync(settings)));
        }

        [Fact]
        public void Measuring_dialog_closes_with_no_result_when_its_work_fails()
        {
            using var rig = new Rig();
            // The work throws. The dialog still has to close, which lets the fake service's pump
            // return, and it must leave FuncResult false.
            var dialog = MeasuringProcessViewModel.Create(() => throw new InvalidOperationException(), 0);
            rig.Dialogs["MeasuringProcessDialogService"].ShowDialog(new List<UICommand>(), string.Empty, dialog);
            Assert.False(dialog.FuncResult);
        }

        [Fact]
        public void Tree_selector_looks_up_within_the_chosen_section()
        {
            using var rig = new Rig();
            var inputs = new CalibrationTreeSelector(rig.Tree, IOType.Inputs);
            var outputs = new CalibrationTreeSelector(rig.Tree, IOType.Outputs);
            var r = rig.Tree.Inputs.Sensors[1];
            var output = rig.Tree.Outputs.Sensors[0];

            // A single channel name returns only that channel. The AllChannels text returns every
            // channel of the sensor.
            Assert.Equal(new[] { "Channel 2" }, inputs.GetChannelsList(r, "Channel 2"));
            Assert.Equal(new[] { "Channel 1", "Channel 2" }, inputs.GetChannelsList(r, Resources.AllChannels));
            Assert.Equal("Container system rule", outputs.GetCalibrationServiceType());
            Assert.Equal(new[] { "Output 1 mode", "Output 1 settle time" }, outputs.GetChannelSettingsToInitializeForOutputs(output, "Output 1").Select(s => s.Name));
            Assert.Equal("Output 1 signal", outputs.GetSignalSetting(output, "Output 1").Name);

            var settings = inputs.GetChannelSettings(r, "Channel 2");
            // Raising settings[1] to 250 lifts the timeout from 100 to 350.
            Assert.Equal(100, inputs.GetTimeout(settings));
            settings[1].Value = 250;
            settings[1].BackupValue = 100;
            Assert.Equal(350, inputs.GetTimeout(settings));
            // Giving settings[1] a BackupValue makes it the only entry that counts as backed up.
            // No coefficient has a backup, so that list is empty.
            Assert.Equal(new[] { settings[1] }, inputs.GetBackupedChannelSettings(r, "Channel 2"));
            Assert.Empty(inputs.GetBackupedCalibrationCoefficients(r, "Channel 2"));

            var coefficients = inputs.GetCalibrationCoefficients(r, "Channel 2");
            coefficients[2].XValue = 7;
            coefficients[2].YValue = 8;
            // Check points are built from the coefficients' XValue and YValue. Index 2 here
            // matches coefficient 2.
            var point = inputs.GetCheckPoints(r, "Channel 2")[2];
            Assert.Equal((7.0, 8.0), (point.X, point.Y));
            Assert.Equal(TypeAlgorithm.Quadratic, inputs.GetTypeAlgorithm(r, "Channel 2"));
            Assert.Equal(ScalingType.Resistance, inputs.GetScalingType(r, "Channel 2"));
            Assert.Equal(ScalingType.LinearCharacteristic, outputs.GetScalingType(output, "Output 1"));
            Assert.Equal(3, inputs.GetAccuracy(r));
            // The outputs selector finds no input channel, so lookups stay within the section the
            // selector was built for.
            Assert.Null(outputs.GetCurrentChannel(r, "Channel 2"));
            r.MeasuringSignalImagePath = "measuring.png";
            // MeasuringSignalCase returns the sensor's own image path. ReferenceSignalCase returns
            // a different path.
            Assert.Equal("measuring.png", inputs.GetCalibrationImagePath(r, Resources.MeasuringSignalCase));
            Assert.NotEqual("measuring.png", inputs.GetCalibrationImagePath(r, Resources.ReferenceSignalCase));
        }

        [Fact]
        public void Scalings_map_the_channel_range_and_the_platinum_thermometer_both_ways()
        {
            using var rig = new Rig();
            var linear = ScalingFactory.GetInstance(ScalingType.LinearCharacteristic, rig.Tree, rig.Tree.Outputs.Sensors[0], "Output 1", IOType.Outputs);
            // If the map is linear, the two assertions fix it. From 12 = a + 50b and 8 = a + 25b
            // we get b = 0.16 and a = 4, so Scale(x) = 4 + 0.16x and ReverseScale(8) = (8 − 4) /
            // 0.16 = 25.
            Assert.Equal(12, linear.Scale(50));
            Assert.Equal(25, linear.ReverseScale(8.0));
            var pt100 = ScalingFactory.GetInstance(ScalingType.Resistance, rig.Tree, rig.Tree.Inputs.Sensors[1], "Channel 1", IOType.Inputs);
            // ReverseScale turns a temperature into resistance. Zero gives 100, and the values at
            // +100 and −100 are checked to four places.
            Assert.Equal(100, pt100.ReverseScale(0.0));
            Assert.Equal(138.5055, pt100.ReverseScale(100.0), 4);
            Assert.Equal(60.2558, pt100.ReverseScale(-100.0), 4);
            // The sample temperatures lie on both sides of zero, so the round trip
            // Scale(ReverseScale(t)) is checked to nine places on each side.
            foreach (var t in new[] { -150.0, -20.0, 0.0, 420.0 })
            {
                Assert.Equal(t, pt100.Scale(pt100.ReverseScale(t)), 9);
            }
            // ScalingType.None has no scaling, so the factory throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => ScalingFactory.GetInstance(ScalingType.None, rig.Tree, rig.Tree.Inputs.Sensors[1], "Channel 1", IOType.Inputs));
        }

        [Fact]
        public void Calculator_fits_the_check_points_and_fails_when_they_cannot_give_the_coefficients()
        {
            // Builds check points from a flat list in which each pair of numbers is one X followed
            // by one Y.
            List<CheckPoint> Points(params double[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new CheckPoint { X = xy[2 * i], Y = xy[2 * i + 1] }).ToList();
            var two = new List<CalibrationCoefficient> { Coefficient("Offset", 0, 0, 10), Coefficient("Gain", 0, 1, 10) };

            // The points (1,3) and (2,5) give a slope of 2 and an offset of 1. These fill Offset
            // and Gain in list order.
            Assert.True(CalibrationCalculator.Create("Output 1", TypeAlgorithm.Linear).CalculateCoefficients(two, Points(1, 3, 2, 5)));
            Assert.Equal(new[] { 1.0, 2.0 }, two.Select(c => (double)c.Value), new Tolerance(1e-12));
            var three = new List<CalibrationCoefficient> { Coefficient("A0", 0, 0, 10), Coefficient("A1", 0, 0, 10), Coefficient("A2", 0, 0, 10) };
            // The points fit y = 1 + 0x + x², for example 2 at x = 1 and 10 at x = 3, so A0, A1
            // and A2 come out as 1, 0 and 1.
            Assert.True(CalibrationCalculator.Create("Channel 1", TypeAlgorithm.Quadratic).CalculateCoefficients(three, Points(0, 1, 1, 2, 2, 5, 3, 10)));
            Assert.Equal(new[] { 1.0, 0.0, 1.0 }, three.Select(c => (double)c.Value), new Tolerance(1e-9));
            var one = new List<CalibrationCoefficient> { Coefficient("T0", 0, 0, 10) };
            // The Y − X differences are 2 and −2.5. Their mean is −0.25, which is the value T0
            // receives.
            Assert.True(CalibrationCalculator.Create("Channel 1", TypeAlgorithm.Constant).CalculateCoefficients(one, Points(23, 25, 27.5, 25)));
            Assert.Equal(-0.25, one[0].Value);

            // A single point cannot fix a line. Two points with the same X give no slope. Two
            // coefficients do not match a quadratic. Each case returns false and does not throw.
            Assert.False(CalibrationCalculator.Create("Output 1", TypeAlgorithm.Linear).CalculateCoefficients(two, Points(4, 4)));
            Assert.False(CalibrationCalculator.Create("Output 1", TypeAlgorithm.Linear).CalculateCoefficients(two, Points(4, 4, 4, 20)));
            Assert.False(CalibrationCalculator.Create("Output 1", TypeAlgorithm.Quadratic).CalculateCoefficients(two, Points(1, 1, 2, 2)));
        }

        /// <summary>
        /// Compares doubles within an absolute tolerance, so fitted values may differ from the
        /// exact ones by rounding.
        /// </summary>
        private class Tolerance : IEqualityComparer<double>
        {
            private readonly double tolerance;

            public Tolerance(double tolerance) => this.tolerance = tolerance;

            public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;

            /// <summary>
            /// Values that count as equal can have different bits. A constant hash sends every pair
            /// to Equals.
            /// </summary>
            public int GetHashCode(double obj) => 0;
        }
    }
}
