// Stand-in for the Lumidigm SDK's .NET wrapper (SDKWrapper.LumiSDKWrapper), a device's code that no
// registry serves: written from LumidigmScannerHelper's calls alone. Its sensor is an image file: a device
// is attached when LUMIDIGM_SENSOR_IMAGE names one that exists, and a capture hands back its grey values.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Stubs;

namespace SDKWrapper
{
    public static class LumiSDKWrapper
    {
        public enum LumiStatus
        {
            LUMI_STATUS_OK = 0,
            LUMI_DEVICE_NOT_ATTACHED
        }

        public struct LUMI_DEVICE
        {
            public uint hDevHandle;
            public string strIdentifier;
        }

        private static string SensorImageFile => Environment.GetEnvironmentVariable("LUMIDIGM_SENSOR_IMAGE");

        public static LumiStatus LumiQueryNumberDevices(ref uint nNumDevices, StringBuilder strIPAddress)
        {
            nNumDevices = File.Exists(SensorImageFile) ? 1u : 0u;
            return LumiStatus.LUMI_STATUS_OK;
        }

        public static LumiStatus LumiQueryDevice(uint nDeviceIndex, ref LUMI_DEVICE device)
        {
            device.hDevHandle = nDeviceIndex + 1;
            device.strIdentifier = "LUMI-STAND-IN-" + device.hDevHandle;
            return LumiStatus.LUMI_STATUS_OK;
        }

        public static LumiStatus LumiInit(uint hDevHandle, ref uint hHandle)
        {
            hHandle = hDevHandle;
            return LumiStatus.LUMI_STATUS_OK;
        }

        public static LumiStatus LumiGetImageParams(uint hHandle, ref uint nWidth, ref uint nHeight, ref uint nBpp, ref uint nDpi)
        {
            using (var image = new Bitmap(SensorImageFile))
            {
                nWidth = (uint)image.Width;
                nHeight = (uint)image.Height;
            }

            nBpp = 8;
            nDpi = 500;
            return LumiStatus.LUMI_STATUS_OK;
        }

        public static LumiStatus LumiCaptureEx(uint hHandle, byte[] pImage, byte[] pHsd, ref uint nHsdSize, ref int nSpoof, object callback)
        {
            using (var image = new Bitmap(SensorImageFile))
            {
                var pixels = SensorImage.GreyPixels(image);
                Array.Copy(pixels, pImage, Math.Min(pixels.Length, pImage.Length));
            }

            return LumiStatus.LUMI_STATUS_OK;
        }

        public static LumiStatus LumiClose(uint hHandle)
        {
            return LumiStatus.LUMI_STATUS_OK;
        }

        public static LumiStatus LumiExit()
        {
            return LumiStatus.LUMI_STATUS_OK;
        }
    }
}
