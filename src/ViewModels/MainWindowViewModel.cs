using System.Linq;
using System.Threading.Tasks;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.ViewModels.CalibrationViewModels;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace CalibrationUtilityTool.ViewModels
{
    /// <summary>
    /// The main window: shows one calibration step at a time, starting on the settings step, and
    /// starts the factory calibration and the coefficients table for what the settings step selects.
    /// </summary>
    [POCOViewModel]
    public class MainWindowViewModel : ViewModelBase
    {
        public MainModel Model { get; }

        public virtual bool CalibratorInProgress { get; set; }

        public virtual CalibrationStepViewModel CalibrationStepContentControl { get; set; }

        public CalibrationSettingsViewModel SettingsViewModel { get; }

        public virtual ViewCalibrationCoefficientsViewModel CoefficientsViewModel { get; set; }

        public INotificationService NotificationService => GetService<INotificationService>();

        protected MainWindowViewModel(MainModel model)
        {
            Model = model;
            SettingsViewModel = CalibrationSettingsViewModel.Create(this);
            CalibrationStepContentControl = SettingsViewModel;
        }

        public static MainWindowViewModel Create(MainModel model)
        {
            return ViewModelSource.Create(() => new MainWindowViewModel(model));
        }

        public void Close()
        {
            GetService<ICurrentWindowService>().Close();
        }

        /// <summary>
        /// Opens the factory calibration of the inputs' TCJ sensor: on the channel selected in the
        /// settings step when that step shows the TCJ sensor, else on all its channels. Its view
        /// runs DoCalibration when it loads.
        /// </summary>
        public void FactoryCalibration()
        {
            var sensor = Model.Device.CalibrationTree.Inputs.Sensors.FirstOrDefault(s => s.SensorName == "TCJ");
            var channel = sensor?.FullName == SettingsViewModel.SelectedSensor ? SettingsViewModel.SelectedChannel : Resources.AllChannels;
            CalibrationStepContentControl = FactoryCalibrationViewModel.Create(this, sensor, channel, SettingsViewModel.SelectedCalibrationCase);
        }

        /// <summary>
        /// Shows the coefficients of the section selected in the settings step, read from the device.
        /// </summary>
        public async Task CalibrationCoefficients()
        {
            var ioType = SettingsViewModel.InOutputs[SettingsViewModel.SelectedInOutputIndex] == Model.Device.CalibrationTree.Inputs?.Name
                ? IOType.Inputs : IOType.Outputs;
            CoefficientsViewModel = ViewCalibrationCoefficientsViewModel.Create(this, ioType);
            CoefficientsViewModel.IsVisible = true;
            await CoefficientsViewModel.GetTable();
        }
    }
}
