using System.Windows;
using System.Windows.Controls;

namespace CalibrationUtilityTool.Views
{
    public partial class NotificationView : UserControl
    {
        public NotificationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The notification view model has no command of its own, so the button closes the window
        /// that NotificationService shows it in.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
    }
}
