/*
 * Code-behind that only builds this user control from its XAML markup.
 */
using System.Windows.Controls;

namespace CalibrationUtilityTool.Views
{
    public partial class ApplyingCoefficientsView : UserControl
    {
        public ApplyingCoefficientsView()
        {
            InitializeComponent();
        }
    }
}
