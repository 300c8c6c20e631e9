/*
 * Backs an error dialog that offers to cancel or repeat an operation, with an expandable block
 * that shows the error text. Show toggles the block, and the icon path and toggle caption are
 * derived from that flag. Cancel and Repeat record the choice in IsCanceled and close the dialog.
 */
namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    using DevExpress.Mvvm;
    using DevExpress.Mvvm.DataAnnotations;
    using DevExpress.Mvvm.POCO;
    using Localization.Properties;

    [POCOViewModel]
    public class SignalErrorViewModel : ViewModelBase
    {
        public virtual string AdditionalInfo => string.Format(Resources.SignalErrorAdditionalInfoText, ErrorInfo);
        public virtual bool IsAdditionalInfoVisible { get; set; }

        public virtual string IcoPath
        {
            get
            {
                if (!IsAdditionalInfoVisible)
                {
                    return "/CalibrationUtilityTool;component/Resources/down_arrow.ico";
                }
                else
                {
                    return "/CalibrationUtilityTool;component/Resources/up_arrow.ico";
                }
            }
        }


        public virtual string AdditionalInfoTitle
        {
            get
            {
                if (!IsAdditionalInfoVisible)
                {
                    return Resources.SignalErrorShowAdditionalInfo;
                }
                else
                {
                    return Resources.SignalErrorCloseAdditionalInfo;
                }
            }
        }

        public bool IsCanceled { get; set; }

        private string ErrorInfo { get; set; }

        protected SignalErrorViewModel()
        {
        }

        protected SignalErrorViewModel(string errorInfo)
        {
            ErrorInfo = errorInfo;
        }

        public static SignalErrorViewModel Create(string errorInfo)
        {
            // The constructors are protected, so instances come only through ViewModelSource. It
            // builds the DevExpress POCO subclass that turns the virtual properties into
            // change-notifying ones.
            return ViewModelSource.Create(() => new SignalErrorViewModel(errorInfo));
        }

        public void Show()
        {
            IsAdditionalInfoVisible = !IsAdditionalInfoVisible;
            // IcoPath and AdditionalInfoTitle are computed getters with no setter, so their change
            // must be raised by hand for the view to refresh them.
            this.RaisePropertyChanged(vm => vm.IcoPath);
            this.RaisePropertyChanged(vm => vm.AdditionalInfoTitle);
        }

        public void Cancel()
        {
            IsCanceled = true;
            this.GetService<ICurrentDialogService>().Close();
        }
        public void Repeat()
        {
            IsCanceled = false;
            this.GetService<ICurrentDialogService>().Close();
        }

    }
}
