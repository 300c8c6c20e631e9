/*
 * The value the technician types in a measurement step, raising PropertyChanged when it changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalibrationUtilityTool.Models
{
    public class TargetSignal : INotifyPropertyChanged
    {
        private double _value;

        public double Value
        {
            get { return _value; }
            // Every assignment raises PropertyChanged, even when the new value equals the old one,
            // so bindings refresh on each set.
            set
            {
                _value = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in "Value" from its setter; the event is raised only when a
        /// handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
