/*
 * Binding converter that gives a border thickness of 1 when the bound ContentControl has content
 * and 0 otherwise, including when the value is null or not a ContentControl. It returns an int,
 * and ConvertBack is unsupported, so the binding works one way only.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace CalibrationUtilityTool.Converters {
    public class ContentControlContentToBorderThickness : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            var contentControl = value as ContentControl;
            if (contentControl == null)
                return 0;
            return contentControl.HasContent ? 1 : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
