// Part of the scanner stand-ins (LumiSDKWrapper, UFScanner): a stand-in sensor's image file read as
// 8-bit grey values, one byte a pixel, row by row.
using System.Drawing;

namespace Stubs
{
    internal static class SensorImage
    {
        public static byte[] GreyPixels(Bitmap image)
        {
            var pixels = new byte[image.Width * image.Height];
            for (var y = 0; y < image.Height; y++)
            {
                for (var x = 0; x < image.Width; x++)
                {
                    var color = image.GetPixel(x, y);
                    pixels[y * image.Width + x] = (byte)((color.R * 299 + color.G * 587 + color.B * 114) / 1000);
                }
            }

            return pixels;
        }
    }
}
