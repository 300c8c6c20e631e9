/*
 * Holds a signal value as text and raises PropertyChanged on every assignment, even when the value
 * is unchanged, so bindings reread it each time.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalibrationUtilityTool.Models
{
    public class MeasuringSignal : INotifyPropertyChanged
    {
        private string _value;

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
