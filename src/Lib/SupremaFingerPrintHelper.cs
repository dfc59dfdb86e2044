/*
 * Wraps a Suprema scanner manager behind IFingerPrint. The constructor initialises the manager,
 * retrying once after Uninit if it reports ALREADY_INITIALIZED. It marks the device enabled only
 * when initialisation succeeds and at least one scanner exists, and caches the first scanner's
 * serial, type, ID and SDK version. A capture initialises the manager again and grabs one image,
 * then writes it as WSQ to a temporary file that is read back and deleted. It then takes the
 * bitmap from the capture buffer and uninitialises the manager.
 */
using Suprema;
using System;
using System.Drawing;
using System.IO;

namespace ScanningRemote.Lib
{
    public class SupremaFingerPrintHelper : IFingerPrint
    {
        private UFScannerManager SupremaManager = new UFScannerManager(null);
        private UFS_STATUS initializeResult = UFS_STATUS.OK;
        private string _supremaDeviceSerial;
        private string _supremaDeviceModel;
        private string _supremaDeviceId;
        private string _supremaSdkVersion;

        /// <summary>
        /// The setters discard values, so these properties report only what the constructor read
        /// from the first scanner.
        /// </summary>
        public string DeviceSerial
        {
            get => _supremaDeviceSerial;
            set { }
        }
        public string DeviceModel
        {
            get => _supremaDeviceModel;
            set { }
        }
        public string SupremaDeviceId
        {
            get => _supremaDeviceId;
            set { }
        }
        public string SdkVersion
        {
            get => _supremaSdkVersion;
            set { }
        }

        public bool DeviceEnabled { get; set; }

        public SupremaFingerPrintHelper()
        {
            this.initializeResult = this.SupremaManager.Init();
            this.DeviceEnabled = true;
            if (this.initializeResult == UFS_STATUS.ALREADY_INITIALIZED)
            {
                this.SupremaManager.Uninit();
                this.initializeResult = this.SupremaManager.Init();
            }
            if (this.initializeResult != UFS_STATUS.OK)
            {
                this.DeviceEnabled = false;
                return;
            }

            if (this.SupremaManager.Scanners.Count <= 0)
            {
                this.DeviceEnabled = false;
                return;
            }

            _supremaDeviceSerial = this.SupremaManager.Scanners[0].Serial;
            _supremaDeviceModel = this.SupremaManager.Scanners[0].ScannerType.ToString();
            _supremaDeviceId = this.SupremaManager.Scanners[0].ID;
            _supremaSdkVersion = this.SupremaManager.Scanners[0].SdkVersion;
        }

        /// <summary>
        /// Returns false with null outputs when the capture fails, but throws when the WSQ save
        /// fails.
        /// </summary>
        public bool GetImageFromFingerPrintScanner(out byte[] wsqImage, out Bitmap bitmapImage, Size desiredSize)
        {
            // A capture ends with Uninit; Init again for the next one (ALREADY_INITIALIZED before the first).
            this.SupremaManager.Init();
            var scanner = this.SupremaManager.Scanners[0];
            var result = scanner.CaptureSingleImage();
            if (result != UFS_STATUS.OK)
            {
                bitmapImage = null;
                wsqImage = null;
                return false;
            }

            // The name is relative, so the file lands in the current working directory; a new GUID
            // per call keeps concurrent captures from sharing a file.
            var wsqTempLocation = Guid.NewGuid() + "_TEMP.wsq";
            result = scanner.SaveCaptureImageBufferToWSQVar(wsqTempLocation, 5, 512, 512);

            if (result != UFS_STATUS.OK)
                throw new Exception("Failed to save the fingerprint. Result: " + result);

            var wsqFs = File.OpenRead(wsqTempLocation);
            var wsqBuffer = new Byte[wsqFs.Length];
            wsqFs.Read(wsqBuffer, 0, wsqBuffer.Length);
            wsqImage = wsqBuffer;
            wsqFs.Close();

            // Deletion failures are ignored, which leaves the file behind rather than failing a
            // capture that already succeeded.
            try
            {
                File.Delete(wsqTempLocation);
            }
            catch (Exception ex)
            {
            }

            scanner.GetCaptureImageBuffer(out bitmapImage, out int bpp);
            this.SupremaManager.Uninit();

            return true;
        }
    }
}
