// Stand-in for the Suprema SDK's .NET API (namespace Suprema), a device's code that no registry serves:
// written from SupremaFingerPrintHelper's calls alone. Its one scanner is an image file, there when
// SUPREMA_SENSOR_IMAGE names one that exists. WSQ compression is not rebuilt: the "WSQ" file holds the
// capture's 8-bit grey pixels, uncompressed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Stubs;

namespace Suprema
{
    public enum UFS_STATUS
    {
        OK = 0,
        ALREADY_INITIALIZED
    }

    public enum UFS_SCANNER_TYPE
    {
        STAND_IN
    }

    public class UFScannerManager
    {
        private static bool _initialized;

        public UFScannerManager(object owner)
        {
        }

        public List<UFScanner> Scanners { get; } = new List<UFScanner>();

        public UFS_STATUS Init()
        {
            if (_initialized)
            {
                return UFS_STATUS.ALREADY_INITIALIZED;
            }

            _initialized = true;
            var sensorImageFile = Environment.GetEnvironmentVariable("SUPREMA_SENSOR_IMAGE");
            if (File.Exists(sensorImageFile))
            {
                Scanners.Add(new UFScanner(sensorImageFile));
            }

            return UFS_STATUS.OK;
        }

        public UFS_STATUS Uninit()
        {
            _initialized = false;
            Scanners.Clear();
            return UFS_STATUS.OK;
        }
    }

    public class UFScanner
    {
        private readonly string _sensorImageFile;
        private Bitmap _capture;

        public UFScanner(string sensorImageFile)
        {
            _sensorImageFile = sensorImageFile;
        }

        public string Serial => "SUPREMA-STAND-IN-1";
        public UFS_SCANNER_TYPE ScannerType => UFS_SCANNER_TYPE.STAND_IN;
        public string ID => "0";
        public string SdkVersion => "stand-in";

        public UFS_STATUS CaptureSingleImage()
        {
            _capture = new Bitmap(_sensorImageFile);
            return UFS_STATUS.OK;
        }

        public UFS_STATUS SaveCaptureImageBufferToWSQVar(string fileName, float ratio, int width, int height)
        {
            File.WriteAllBytes(fileName, SensorImage.GreyPixels(_capture));
            return UFS_STATUS.OK;
        }

        public UFS_STATUS GetCaptureImageBuffer(out Bitmap bitmap, out int bitsPerPixel)
        {
            bitmap = _capture;
            bitsPerPixel = 8;
            return UFS_STATUS.OK;
        }
    }
}
