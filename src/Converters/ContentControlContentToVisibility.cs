/*
 * Binding converter that shows an element only when the bound ContentControl has content. Null,
 * non-ContentControl values and empty controls all collapse it, so the element gives up its layout
 * space. ConvertBack is unsupported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CalibrationUtilityTool.Converters {
    public class ContentControlContentToVisibility : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            var contentControl = value as ContentControl;
            if (contentControl == null)
                return Visibility.Collapsed;
            return contentControl.HasContent ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
