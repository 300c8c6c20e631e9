/*
 * Converts a System.Drawing.Bitmap into a WPF BitmapImage by encoding it as PNG in memory, so
 * WinForms-style bitmaps can be bound as image sources. The binding works one way only.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace CalibrationUtilityTool.CommonResources.Converters
{
    public class BitmapToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var bitmap = value as Bitmap;
            // A null value or a non-Bitmap value is traced as a warning and yields null, which
            // leaves the bound image empty instead of throwing.
            if (bitmap == null)
            {
                Trace.TraceWarning("Attempted to convert {0} instead of Bitmap object in BitmapToImageSourceConverter",
                    value);
                return null;
            }

            using (var stream = new MemoryStream())
            {
                // PNG keeps the alpha channel, so transparent pixels stay transparent.
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream now, so the stream can be disposed right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // A frozen image can be used from any thread.
                image.Freeze();
                return image;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
