/*
 * Converts a System.Drawing.Icon into a WPF BitmapSource through the icon's native handle, so
 * WinForms-style icons can be bound as image sources. The binding works one way only.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace CalibrationUtilityTool.Converters {
    public class IconToImageSourceConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            var icon = value as Icon;
            // A null value or a non-Icon value is traced as a warning and yields null, which
            // leaves the bound image empty instead of throwing.
            if (icon == null) {
                Trace.TraceWarning("Attempted to convert {0} instead of Icon object in IconToImageSourceConverter",
                    value);
                return null;
            }

            // Int32Rect.Empty takes the whole icon, and empty size options keep its own
            // dimensions.
            return Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
