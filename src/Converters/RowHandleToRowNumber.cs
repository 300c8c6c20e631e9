/*
 * Turns a zero-based grid row handle into a one-based row number for display; for example, handle
 * 0 shows as 1.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalibrationUtilityTool.Converters {
    public class RowHandleToRowNumber : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // The unboxing cast throws for a null or non-int value.
            return (int) value + 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
