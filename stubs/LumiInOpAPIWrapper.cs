// Stand-in for the Lumidigm SDK's interoperability wrapper (LumiInOpAPIWrapper), a device's code that no
// registry serves: written from LumidigmScannerHelper's calls alone. WSQ compression and NFIQ are not
// rebuilt: the "WSQ" is the 8-bit pixels it is given, uncompressed, and an image with no contrast at all
// (no finger on the sensor) scores NFIQ 5, any other 1.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace LumiInOpAPIWrapper
{
    public class LumiInOpAPIWrapper
    {
        public enum LumiStatus
        {
            LUMI_STATUS_OK = 0
        }

        public static LumiStatus LumiWSQEncode(byte[] pImage, uint nWidth, uint nHeight, uint nBpp, uint nDpi, float fRatio, ref IntPtr pWsq, ref uint nWsqSize)
        {
            nWsqSize = nWidth * nHeight * nBpp / 8;
            pWsq = Marshal.AllocHGlobal((int)nWsqSize);
            Marshal.Copy(pImage, 0, pWsq, (int)nWsqSize);
            return LumiStatus.LUMI_STATUS_OK;
        }

        public static LumiStatus LumiRelease(IntPtr pData)
        {
            Marshal.FreeHGlobal(pData);
            return LumiStatus.LUMI_STATUS_OK;
        }

        public static LumiStatus LumiComputeNFIQFromImage(byte[] pImage, uint nWidth, uint nHeight, uint nBpp, uint nDpi, ref uint nNFIQ)
        {
            nNFIQ = pImage.All(pixel => pixel == pImage[0]) ? 5u : 1u;
            return LumiStatus.LUMI_STATUS_OK;
        }
    }
}
