/*
 * Code-behind that only builds this control from its XAML markup.
 */
using System.Windows.Controls;

namespace CalibrationUtilityTool.Views
{
    public partial class MeasurementView : UserControl
    {
        public MeasurementView()
        {
            InitializeComponent();
        }
    }
}
