/*
 * Code-behind that only builds this user control from its XAML markup.
 */
using System.Windows.Controls;

namespace CalibrationUtilityTool.Views
{
    public partial class CalibrationResultsView : UserControl
    {
        public CalibrationResultsView()
        {
            InitializeComponent();
        }
    }
}
