/*
 * Code-behind whose constructor only builds this user control from its XAML markup.
 */
using System.Windows.Controls;

namespace CalibrationUtilityTool.Views
{
    public partial class ViewCalibrationCoefficientsView : UserControl
    {
        public ViewCalibrationCoefficientsView()
        {
            InitializeComponent();
        }
    }
}
