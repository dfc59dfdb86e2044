/*
 * Common contract that lets the controller capture a WSQ image and a bitmap, and read device
 * details, from either scanner helper.
 */
using System.Drawing;

namespace ScanningRemote.Lib
{
    interface IFingerPrint
    {
        bool GetImageFromFingerPrintScanner(out byte[] wsqImage, out Bitmap bitmapImage, Size desiredSize);
        string DeviceSerial { get; set; }
        string SdkVersion { get; set; }
        string DeviceModel { get; set; }
        bool DeviceEnabled { get; set; }
    }
}
