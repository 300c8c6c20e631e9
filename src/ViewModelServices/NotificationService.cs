/*
 * Shows a view model (a NotificationViewModel) in a small window that stays on top and does not
 * block the rest of the program. Its look comes from the view model's DataTemplate; the
 * notification view has the button that closes it.
 */
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;

namespace CalibrationUtilityTool.ViewModelServices
{
    public class NotificationService : INotificationService
    {
        public INotification CreateCustomNotification(object viewModel)
        {
            return new Notification(viewModel);
        }

        private class Notification : INotification
        {
            private readonly object _viewModel;

            public Notification(object viewModel)
            {
                _viewModel = viewModel;
            }

            /// <summary>
            /// Shows the window and returns at once; the task completes when the window closes.
            /// </summary>
            public Task ShowAsync()
            {
                var closed = new TaskCompletionSource<object>();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = new Window
                    {
                        Title = Brand.Properties.Resources.ApplicationTitle,
                        Content = _viewModel,
                        Topmost = true,
                        ShowInTaskbar = false,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.ToolWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    window.Closed += (sender, e) => closed.TrySetResult(null);
                    window.Show();
                });
                return closed.Task;
            }
        }
    }
}
