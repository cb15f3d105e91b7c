/*
 * Turns a System.Drawing Bitmap into a WPF BitmapImage for data binding by writing it as BMP into
 * a memory stream and loading that stream; converting back is not supported.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    public class BitmapToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // A null value passes through unchanged, so a binding to an empty property shows no
            // image.
            if (value == null)
            {
                return value;
            }

            Bitmap src = value as Bitmap;
            MemoryStream ms = new MemoryStream();
            src.Save(ms, ImageFormat.Bmp);

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // Save leaves the stream at its end, so it is rewound for the BitmapImage to read from
            // the first byte.
            ms.Seek(0, SeekOrigin.Begin);
            image.StreamSource = ms;
            image.EndInit();
            return image;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
