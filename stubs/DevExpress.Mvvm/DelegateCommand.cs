// Stand-in for DevExpress MVVM (outside code that no registry serves): the command behind the generated XCommand properties.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    /// <summary>Runs an action; it can always execute and never raises CanExecuteChanged.</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        /// <summary>The task is let go, as a command has nobody to await it.</summary>
        public DelegateCommand(Func<Task> execute)
        {
            _execute = () => execute();
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
