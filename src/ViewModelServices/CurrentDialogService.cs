/*
 * Closes one window on behalf of its view model: the main window, or a dialog opened by
 * DialogService. It serves both as the dialog service and as the window service, since
 * RecalibrationViewModel asks for the first and casts it to the second.
 */
using System.Windows;
using DevExpress.Mvvm;

namespace CalibrationUtilityTool.ViewModelServices
{
    public class CurrentDialogService : ICurrentDialogService, ICurrentWindowService
    {
        private readonly Window _window;
        private bool _isClosed;

        public CurrentDialogService(Window window)
        {
            _window = window;
            _window.Closed += (sender, e) => _isClosed = true;
        }

        /// <summary>
        /// Closes the window on its own thread. A second call, as when a process dialog is
        /// canceled and its work ends later, does nothing.
        /// </summary>
        public void Close()
        {
            if (!_window.Dispatcher.CheckAccess())
            {
                _window.Dispatcher.Invoke(Close);
                return;
            }
            if (_isClosed)
                return;
            _isClosed = true;
            _window.Close();
        }
    }
}
