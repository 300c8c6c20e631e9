/*
 * Backs a modal dialog that runs one asynchronous measurement and shows the seconds left of its
 * timeout. When the view loads, OnLoaded starts the work on the thread pool, stores its boolean
 * outcome in FuncResult and closes the dialog. The caller reads FuncResult after ShowDialog
 * returns.
 */
using System;
using System.Threading.Tasks;
using CalibrationUtilityTool.Localization.Properties;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    [POCOViewModel]
    public class MeasuringProcessViewModel : ViewModelBase
    {
        #region -- Public properties --

        public virtual string MeasuringSignalProcess
        {
            get { return string.Format(Resources.MeasuringSignalProcessTxt, Counter.ToString()); }
        }

        public Func<Task<bool>> WorkFunc { get; set; }

        public bool FuncResult { get; set; }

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
                this.RaisePropertyChanged(vm => vm.MeasuringSignalProcess);
            }
        }

        #endregion

        #region -- Constructors --

        protected MeasuringProcessViewModel(Func<Task<bool>> workFunc, int timeout)
        {
            WorkFunc = workFunc;
            Timeout = timeout;
            // Timeout is in milliseconds: 3000 gives 3, then UpdateTimeout shows 2 and 1 one
            // second apart before its loop ends at 0.
            Counter = Convert.ToInt32(Math.Round(Timeout / 1000.0));
        }

        public static MeasuringProcessViewModel Create(Func<Task<bool>> workFunc, int timeout)
        {
            return ViewModelSource.Create(() => new MeasuringProcessViewModel(workFunc, timeout));
        }

        public void OnLoaded()
        {
            if (WorkFunc != null)
            {
                // Runs the work on the thread pool and returns to the UI context to close the
                // dialog; a faulted or canceled task closes it with a false result.
                Task.Run(WorkFunc)
                    .ContinueWith(t =>
                    {
                        FuncResult = t.Status == TaskStatus.RanToCompletion && t.Result;
                        Close();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }

            // The countdown runs alongside the work and does not depend on when the dialog closes.
            UpdateTimeout();
        }

        private async void UpdateTimeout()
        {
            for (var i = Timeout - 1000; i > 0; i -= 1000)
            {
                await Task.Delay(1000);
                Counter = Convert.ToInt32(Math.Round(i / 1000.0));
            }
        }

        #endregion

        #region -- Commands --

        /// <summary>
        /// Reports failure to the caller by setting FuncResult false before closing.
        /// </summary>
        public void Cancel()
        {
            FuncResult = false;
            Close();
        }

        private void Close()
        {
            // Closes the dialog hosting this view model through the POCO service lookup.
            this.GetService<ICurrentDialogService>().Close();
        }

        #endregion

    }
}
