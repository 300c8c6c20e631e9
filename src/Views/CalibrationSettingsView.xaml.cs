using System.Windows.Controls;

namespace CalibrationUtilityTool.Views
{
    public partial class CalibrationSettingsView : UserControl
    {
        public CalibrationSettingsView()
        {
            InitializeComponent();
        }
    }
}
