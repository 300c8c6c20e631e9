/*
 * Base for calibration step view models, holding the parent main window view model.
 */
using System.Runtime.CompilerServices;
using DevExpress.Mvvm;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    public abstract class CalibrationStepViewModel : ViewModelBase
    {
        protected MainWindowViewModel ParentViewModel { get; set; }
    }
}
