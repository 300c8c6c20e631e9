/*
 * A blank placeholder for the icon art: each icon is an empty, fully transparent 16x16 bitmap until
 * the real images are drawn.
 */
using System.Drawing;

namespace CalibrationUtilityTool.UIThemes
{
    public static class Icons16Pixel
    {
        /// <summary>
        /// A new bitmap on every read, so callers never share one GDI+ object across threads.
        /// </summary>
        public static Bitmap About => new Bitmap(16, 16);
    }
}
