using System;
using System.Threading.Tasks;
using CalibrationUtilityTool.Localization.Properties;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace CalibrationUtilityTool.CommonResources.ViewModel
{
    /// <summary>
    /// Modal countdown dialog shown while the device applies the new coefficients; it closes
    /// itself once the timeout has passed.
    /// </summary>
    [POCOViewModel]
    public class ApplyingCoefficientsViewModel : ViewModelBase
    {
        #region -- Public properties --

        public virtual string ApplyingCoefficientsProcess
        {
            get { return string.Format(Resources.ApplyingCoefficientsProcessTxt, Counter.ToString()); }
        }

        #endregion

        #region -- Private fields --

        private int _counter;

        #endregion

        #region -- Private properties --

        private int Timeout { get; }

        private int Counter
        {
            get { return _counter; }
            set
            {
                _counter = value;
                this.RaisePropertyChanged(vm => vm.ApplyingCoefficientsProcess);
            }
        }

        #endregion

        #region -- Constructors --

        protected ApplyingCoefficientsViewModel(int timeout)
        {
            Timeout = timeout;
            // Timeout is in milliseconds, shown in whole seconds rounded up (2500 ms shows 3, 250 ms
            // shows 1), so the dialog never reads 0 while it is still waiting.
            Counter = Convert.ToInt32(Math.Ceiling(Timeout / 1000.0));
        }

        public static ApplyingCoefficientsViewModel Create(int timeout)
        {
            return ViewModelSource.Create(() => new ApplyingCoefficientsViewModel(timeout));
        }

        #endregion

        #region -- Commands --

        /// <summary>
        /// Counts down once per second and closes the dialog when the timeout has run out. The
        /// steps add up to exactly Timeout: 2500 ms waits 1000, 1000 and 500 ms, 250 ms waits
        /// once. A timeout of 0 or less closes the dialog at once. Each await resumes on the
        /// caller's context, so the counter and the close run on the UI thread.
        /// </summary>
        public async void OnLoaded()
        {
            var remaining = Timeout;
            while (remaining > 0)
            {
                var step = Math.Min(1000, remaining);
                await Task.Delay(step);
                remaining -= step;
                if (remaining > 0)
                {
                    Counter = Convert.ToInt32(Math.Ceiling(remaining / 1000.0));
                }
            }

            this.GetService<ICurrentDialogService>().Close();
        }

        #endregion

    }
}
