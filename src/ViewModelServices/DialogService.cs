/*
 * Shows a view model in a modal window. The window's content is the view model itself, so its
 * look comes from the implicit DataTemplate for the view model's type (Views/ViewTemplates.xaml).
 */
using System.Collections.Generic;
using System.Windows;
using DevExpress.Mvvm;

namespace CalibrationUtilityTool.ViewModelServices
{
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Returns when the window closes. The view model closes it through the
        /// CurrentDialogService registered here; the commands are not shown, and the result is
        /// always null (callers read the outcome from the view model).
        /// </summary>
        public UICommand ShowDialog(IEnumerable<UICommand> dialogCommands, string title, object viewModel)
        {
            var window = new Window
            {
                Title = title,
                Content = viewModel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            var owner = Application.Current?.MainWindow;
            if (owner != null && owner != window && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            if (viewModel is ISupportServices supportServices)
                supportServices.ServiceContainer.RegisterService(new CurrentDialogService(window));

            window.ShowDialog();
            return null;
        }
    }
}
