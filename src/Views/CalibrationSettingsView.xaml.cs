using System.Windows.Controls;

namespace CalibrationUtilityTool.Views
{
    public partial class CalibrationSettingsView : UserControl
    {
        public CalibrationSettingsView()
        {
            InitializeComponent();
            // The settings view model lives for the window's life. Set as a local value, which WPF
            // ranks above the inherited one, it stays this view's DataContext when a step change
            // takes the view out of the tree, so its ComboBoxes never lose their items and write no
            // cleared selection back.
            DataContextChanged += (sender, e) => DataContext = e.NewValue;
        }
    }
}
