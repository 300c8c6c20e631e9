/*
 * Holds one calculated calibration coefficient for display. It raises change notifications for its
 * value and validity, and reports an error text through IDataErrorInfo when it is marked invalid.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CalibrationUtilityTool.Localization.Properties;

namespace CalibrationUtilityTool.Models
{
    public class CalculatedCoefficient : INotifyPropertyChanged, IDataErrorInfo
    {
        public string Name { get; set; }

        public string ChannelName { get; set; }

        public string MaxError { get; set; }

        private double _value;
        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged();
            }
        }

        private bool _isValid;
        public bool IsValid
        {
            get { return _isValid; }
            set
            {
                _isValid = value;
                // The error text is built from MaxError and ChannelName at the moment IsValid is
                // set, so those must be assigned first. Later changes to them do not refresh
                // Error, and Error stays null until IsValid is first set.
                Error = value ? string.Empty : string.Format(Resources.CoefficientErrorToolTip, MaxError, ChannelName);
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Every column gets the same error text.
        /// </summary>
        public string this[string columnName] => Error;

        public string Error { get; private set; }
    }
}
