/*
 * The main window. Its data context is the MainWindowViewModel.
 */
using System.ComponentModel;
using System.Windows.Controls;
using DevExpress.Xpf.Core;

namespace CalibrationUtilityTool
{
    public partial class MainWindow : ThemedWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            // The frame's converters are bound to the step's ContentControl itself, which raises
            // no change when its content changes; refresh them then.
            DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
                .AddValueChanged(StepContent, (sender, e) =>
                {
                    StepFrame.GetBindingExpression(TagProperty)?.UpdateTarget();
                    StepFrame.GetBindingExpression(VisibilityProperty)?.UpdateTarget();
                });
        }
    }
}
