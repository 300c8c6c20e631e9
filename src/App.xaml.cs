/*
 * Starts the program: reads the device settings from App.config and the command line, builds the
 * main view model and its window, and registers the services the view models look up.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.ViewModels;
using CalibrationUtilityTool.ViewModelServices;
using CalibrationTreeModel = Calibration.Configuration.CalibrationTree.CalibrationTree;

namespace CalibrationUtilityTool
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var options = MainModel.ParseCommandLine(e.Args);
            // Bindings parse and format typed numbers in the culture that -l chose.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            var settings = ConfigurationManager.AppSettings;
            var treePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["CalibrationTreeFile"]);

            var model = new MainModel
            {
                Device = new Device(
                    CalibrationTreeModel.Load(treePath),
                    settings["DeviceHost"],
                    int.Parse(settings["DevicePort"], CultureInfo.InvariantCulture),
                    byte.Parse(settings["DeviceAddress"], CultureInfo.InvariantCulture),
                    settings["DeviceName"],
                    settings["DeviceId"]),
                IsEmbedded = options.IsEmbedded,
                Password = options.Password
            };

            var viewModel = MainWindowViewModel.Create(model);
            var window = new MainWindow { DataContext = viewModel };

            // The step view models look the dialog services up by these keys.
            var services = viewModel.ServiceContainer;
            services.RegisterService("SignalErrorDialogService", new DialogService());
            services.RegisterService("MeasuringProcessDialogService", new DialogService());
            services.RegisterService("ApplyingCoefficientsDialogService", new DialogService());
            services.RegisterService("RecalibrationDialogService", new DialogService());
            services.RegisterService(new NotificationService());
            services.RegisterService(new CurrentDialogService(window));

            MainWindow = window;
            window.Show();
        }
    }
}
