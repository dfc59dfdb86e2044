/*
 * Drives a Lumidigm sensor through native SDK wrappers; the constructor preloads the native
 * libraries for the process bitness and initialises the sensor to set DeviceEnabled. A capture
 * initialises the sensor again, reads an 8-bit greyscale frame and rejects it on a poor NFIQ
 * score. It then pads or crops the frame to the requested size, centred on the original, and
 * WSQ-encodes it. The fitted frame is also expanded to 24-bit RGB and saved as JPEG, and that JPEG
 * becomes the returned bitmap. The sensor handle and frame geometry are instance fields filled by
 * InitialiseSensor, and the static _errorMessage gates the capture and copy steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static SDKWrapper.LumiSDKWrapper;
using LumiInOpAPIWrapper;
using System.Linq;
using System.Reflection;

namespace ScanningRemote.Lib
{
    public class LumidigmScannerHelper : IFingerPrint
    {
        /// <summary>
        /// Written by InitialiseSensor and read by every later step; the capture buffer is sized
        /// _nWidth * _nHeight, one byte per pixel.
        /// </summary>
        private uint _handle = 0;
        private uint _nBpp = 0;
        private uint _nDpi = 0;
        private uint _nWidth = 0;
        private uint _nHeight = 0;
        private LumiStatus _rc;

        /// <summary>
        /// The controller passes these 512 by 512 values as desiredSize.
        /// </summary>
        public static Int32 DesiredHeight { get { return 512; } }

        /// <summary>
        /// Static, so it is shared by all instances. The constructor resets it to empty; once it is
        /// set, a capture skips the encoding and copying steps.
        /// </summary>
        public static string _errorMessage { get; set; }

        public static Int32 DesiredWidth { get { return 512; } }

        public string DeviceSerial { get; set; }
        public string SdkVersion { get; set; }
        public string DeviceModel { get; set; }
        public bool DeviceEnabled { get; set; }

        public LumidigmScannerHelper()
        {
            try
            {
                // Loads the native DLLs by full path from the application folder, choosing the
                // 64bit or 32bit subfolder, so the wrapper's imports by name bind to these
                // already-loaded modules.
                var location = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Resources\LumidigmFingerPrintModule", Environment.Is64BitProcess ? "64bit" : "32bit");
                LoadLibrary(Path.Combine(location, "LumiAPI.dll"));
                LoadLibrary(Path.Combine(location, "LumiCore.dll"));
                LoadLibrary(Path.Combine(location, "LumiInOpAPI.dll"));

                // A LumiStatus of zero means success; any other status leaves the device disabled,
                // and the controller then falls back to the Suprema helper.
                DeviceEnabled = InitialiseSensor() == 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            _errorMessage = "";
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Uses the first reported device only. With no devices it calls LumiExit and returns
        /// LUMI_DEVICE_NOT_ATTACHED. Otherwise it opens the device and resets, then re-reads,
        /// width, height, bits per pixel and DPI. Only the status of that last query is returned,
        /// and callers treat it as overall success.
        /// </summary>
        private LumiStatus InitialiseSensor()
        {
            LUMI_DEVICE structLd = new LUMI_DEVICE();
            uint nMaxDevices = 0;
            _handle = 0;
            StringBuilder str = null;

            _rc = LumiQueryNumberDevices(ref nMaxDevices, str);
            if (_rc != 0) { return _rc; }
            if (nMaxDevices < 1)
            {
                LumiExit();
                return LumiStatus.LUMI_DEVICE_NOT_ATTACHED;
            }

            _rc = LumiQueryDevice(0, ref structLd);
            _rc = LumiInit(structLd.hDevHandle, ref _handle);

            _nBpp = 0;
            _nDpi = 0;
            _nWidth = 0;
            _nHeight = 0;

            DeviceModel = "Lumi";
            DeviceSerial = structLd.strIdentifier;

            _rc = LumiGetImageParams(_handle, ref _nWidth, ref _nHeight, ref _nBpp, ref _nDpi);
            return _rc;
        }

        public bool GetImageFromFingerPrintScanner(out byte[] wsqImage, out Bitmap bitmapImage, Size desiredSize)
        {
            byte[] WsqImage = null;
            byte[] jpegImage = null;
            uint Nfiq = 0;

            try
            {
                // Each capture starts from a fresh initialisation, since every capture ends with
                // LumiClose and LumiExit below.
                if (InitialiseSensor() != 0)
                {
                    throw new Exception("Sensor is not initialised");
                }

                byte[] pImage = new byte[_nWidth * _nHeight];
                IntPtr pWsq = IntPtr.Zero;
                UInt32 nWsqSize = 0;
                LumiInOpAPIWrapper.LumiInOpAPIWrapper.LumiStatus rc2 = new LumiInOpAPIWrapper.LumiInOpAPIWrapper.LumiStatus();

                byte[] newImage = null;

                if (string.IsNullOrEmpty(_errorMessage))
                {
                    byte[] pHsd = new byte[5000];
                    uint nHsdSize = 0;
                    int iotype = 0;
                    _rc = LumiCaptureEx(_handle, pImage, pHsd, ref nHsdSize, ref iotype, null);

                    // The score is computed before CloseScanner because GetNISTScore queries image
                    // parameters through the open handle.
                    GetNISTScore(_handle, pImage, ref Nfiq);
                    CloseScanner(_handle);

                    // On the NFIQ scale 1 is best and 5 is worst, so only scores up to 2 pass, and
                    // a score left at 0 passes too. A worse score throws; the finally block still
                    // runs, and the caller sees the exception.
                    if (Nfiq > 2)
                    {
                        throw new Exception("NFIQ Score is not valid. Please rescan");
                    }

                    //crop the image to be within desiredSize...

                    if (_nWidth < desiredSize.Width)
                    {
                        // Width is fitted first, so the vertical steps can assume rows of
                        // desiredSize.Width bytes, and each step works on the previous step's
                        // result when there is one. Example: a frame 400 pixels wide is padded to
                        // 512 with 56 white columns on each side.
                        newImage = PadImageHorizontally(pImage, 8, (int)_nWidth, desiredSize.Width);
                    }
                    if (_nWidth > desiredSize.Width) //crop ?
                    {
                        newImage = CropImageHorizontallyEqual(newImage ?? pImage, 8, new Size((int)_nWidth, desiredSize.Height), desiredSize.Width);
                    }

                    if (_nHeight < desiredSize.Height)
                    {
                        newImage = PadImageVertically(newImage ?? pImage, 8, desiredSize.Width, (int)_nHeight, desiredSize.Height);
                    }

                    if (_nHeight > desiredSize.Height) //crop ?
                    {
                        newImage = CropImageVerticallyEqual(newImage ?? pImage, 8, new Size(desiredSize.Width, (int)_nHeight), desiredSize.Height);
                    }



                    // Encodes the fitted image, or the raw frame if it already matched the size. A
                    // non-zero status records an error message, which skips the copy below and
                    // leaves both outputs null.
                    rc2 = LumiInOpAPIWrapper.LumiInOpAPIWrapper.LumiWSQEncode(newImage ?? pImage, (uint)desiredSize.Width, (uint)desiredSize.Height, _nBpp, _nDpi, 10, ref pWsq, ref nWsqSize);
                    if (rc2 != 0)
                    {
                        _errorMessage = "ERROR: Encoding Error";
                    }

                }

                if (string.IsNullOrEmpty(_errorMessage))
                {
                    WsqImage = new byte[nWsqSize];
                    // pWsq points to native memory from the SDK; its bytes are copied into a
                    // managed array before LumiRelease frees it.
                    Marshal.Copy(pWsq, WsqImage, 0, (int)nWsqSize);

                    jpegImage = SaveAsJpegBytes(desiredSize.Width, desiredSize.Height, newImage ?? pImage);

                    rc2 = LumiInOpAPIWrapper.LumiInOpAPIWrapper.LumiRelease(pWsq);
                    if (rc2 != 0)
                    {
                        _errorMessage = "ERROR: Memory not released properly";
                    }

                }

            }
            finally
            {
                // Runs even when an exception is thrown, so both out parameters are assigned, null
                // when no JPEG or WSQ was produced, and LumiExit is called.
                bitmapImage = jpegImage == null ? null : new Bitmap(new MemoryStream(jpegImage));
                wsqImage = WsqImage;
                LumiExit();
            }

            // Returns true whenever no exception escapes, even after an encoding error, so callers
            // must check the outputs for null.
            return true;
        }

        /// <summary>
        /// Closes the device handle and shuts down the SDK; failures are written to the console and
        /// rethrown.
        /// </summary>
        private void CloseScanner(uint handle)
        {
            try
            {
                _rc = LumiClose(handle);
                _rc = LumiExit();
            }
            catch (Exception ex)
            {
                Console.WriteLine("An Error occured: " + ex + "  _rc = " + _rc + "\r\n");
                throw;
            }
        }
        #region Private Methods


        /// <summary>
        /// Queries parameters through the given handle rather than the cached fields, so it must
        /// run while that handle is still open.
        /// </summary>
        public void GetNISTScore(uint handle, byte[] pImage, ref uint nNFIQ)
        {
            uint nBpp = 0;
            uint nDpi = 0;
            uint nWidth = 0;
            uint nHeight = 0;

            _rc = LumiGetImageParams(handle, ref nWidth, ref nHeight, ref nBpp, ref nDpi);
            LumiInOpAPIWrapper.LumiInOpAPIWrapper.LumiStatus rc = LumiInOpAPIWrapper.LumiInOpAPIWrapper.LumiComputeNFIQFromImage(pImage, nWidth, nHeight, nBpp, nDpi, ref nNFIQ);
        }

        /// <summary>
        /// Centres each row between white (255) columns: the left side gets padding/2 and the right
        /// side the rest. Example: 401 to 512 gives a padding of 111, so 55 columns go left and 56
        /// go right, while imageData is walked in steps of imageWidth bytes.
        /// </summary>
        public Byte[] PadImageHorizontally(byte[] imageData, int bitsPerPixel, int imageWidth, int desiredWidth)
        {
            if (desiredWidth < imageWidth)
            {
                throw new InvalidOperationException("Desired Width has to be greater than imageWidth in order to pad");
            }

            var bytesPerPixel = bitsPerPixel / 8;
            var rows = new List<byte>();
            var padding = desiredWidth - imageWidth;
            var pad = new byte[(padding - padding / 2) * bytesPerPixel];
            for (var index = 0; index < pad.Length; index++)
            {
                pad[index] = 255;
            }

            var rowSize = (imageWidth) * bytesPerPixel;

            for (var index = 0; index < imageData.Length; index += rowSize)
            {
                rows.AddRange(pad.Take((padding / 2) * bytesPerPixel));

                rows.AddRange(imageData.Skip(index).Take(rowSize));

                rows.AddRange(pad);
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Adds white rows of imageWidth pixels: the top gets half the extra height rounded down
        /// and the bottom the rest, so 360 to 512 adds 76 rows above and 76 below.
        /// </summary>
        public Byte[] PadImageVertically(byte[] imageData, int bitsPerPixel, int imageWidth, int imageHeight, int desiredHeight)
        {
            if (desiredHeight < imageHeight)
            {
                throw new InvalidOperationException("Desired Height has to be greater than imageHeight in order to pad");
            }

            var bytesPerPixel = bitsPerPixel / 8;
            var rows = new List<byte>();
            var pad = new byte[imageWidth * bytesPerPixel];
            for (var index = 0; index < pad.Length; index++)
            {
                pad[index] = 255;
            }

            var height = desiredHeight - imageHeight;
            var padding = height / 2;


            for (var index = 0; index < padding; index++)
            {
                rows.AddRange(pad);
            }

            rows.AddRange(imageData);

            for (var index = 0; index < height - padding; index++)
            {
                rows.AddRange(pad);
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Drops the same number of rows from top and bottom. Example: height 600 to 512 at 8 bits
        /// skips 44 rows of rowSize bytes at each end and keeps rows 44 through 555.
        /// </summary>
        public Byte[] CropImageVerticallyEqual(byte[] imageData, int bitsPerPixel, Size imageSize, int desiredHeight)
        {
            if (imageSize.Height < desiredHeight)
            {
                throw new InvalidOperationException("Desired Height has to be greater than imageHeight in order to crop");
            }

            var bytesPerPixel = bitsPerPixel / 8;
            var rows = new List<byte>();
            var rowSize = (imageSize.Width) * bytesPerPixel;

            var skip = ((imageSize.Height - desiredHeight) / 2) * bytesPerPixel * rowSize;
            for (var pos = skip; pos < (imageData.Length - skip); pos = pos + rowSize)
            {
                rows.AddRange(imageData.Skip(pos).Take(rowSize));
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Keeps desiredWidth pixels from the middle of each row. Example: 600 to 512 skips 44
        /// bytes, then takes 512 bytes from every 600-byte row.
        /// </summary>
        public Byte[] CropImageHorizontallyEqual(byte[] imageData, int bitsPerPixel, Size imageSize, int desiredWidth)
        {
            if (imageSize.Width < desiredWidth)
            {
                throw new InvalidOperationException("Desired Width has to be greater than imageWidth in order to crop");
            }

            var bytesPerPixel = bitsPerPixel / 8;
            var rows = new List<byte>();
            var padding = imageSize.Width - desiredWidth;
            var halfPadding = padding / 2;
            var skip = halfPadding * bytesPerPixel;
            var croppedRowSize = desiredWidth * bytesPerPixel;
            var actualRowSize = (imageSize.Width) * bytesPerPixel;
            for (var pos = 0; pos < imageData.Length; pos = pos + actualRowSize)
            {
                rows.AddRange(imageData.Skip(pos + skip).Take(croppedRowSize));
            }

            return rows.ToArray();
        }


        private Byte[] SaveAsJpegBytes(byte[] imageData)
        {
            using (var ms = new MemoryStream(imageData))
            {
                var outputImage = new Bitmap(ms);

                using (var ms1 = new MemoryStream())
                {
                    outputImage.Save(ms1, ImageFormat.Jpeg);

                    ms1.Seek(0, SeekOrigin.Begin);

                    return ms1.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds a 24-bit bitmap and copies the expanded pixels straight to Scan0. That layout
        /// matches the bitmap's row stride only when width*3 is a multiple of 4, as it is for 512
        /// (1536 bytes).
        /// </summary>
        private Byte[] SaveAsJpegBytes(int width,int height, byte[] imageData)
        {
            var outputImage  = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var data = outputImage.LockBits(new Rectangle(0, 0, outputImage.Width, outputImage.Height),ImageLockMode.WriteOnly ,outputImage.PixelFormat);

            byte[] convertedBits24;
            ConvertTo24Bpp(imageData, width, height, out convertedBits24);
            System.Runtime.InteropServices.Marshal.Copy(convertedBits24, 0, data.Scan0, convertedBits24.Length);

            outputImage.UnlockBits(data);

            using (var ms1 = new MemoryStream())
            {
                outputImage.Save(ms1, ImageFormat.Jpeg);

                ms1.Seek(0, SeekOrigin.Begin);

                return ms1.ToArray();
            }
        }

        /// <summary>
        /// Repeats each grey byte into three consecutive output bytes, giving equal blue, green and
        /// red. count falls 2, 1, 0, so every third index writes itself and the two before it; for
        /// example, source byte 0 fills output bytes 0 to 2.
        /// </summary>
        private void ConvertTo24Bpp(byte[] image, int width, int height, out byte[] outImage)
        {
            int size = (width * height) * 3;
            outImage = new byte[size];
            int count = 3;
            int pos = 0;
            for (int i = 0; i < size; i++)
            {
                count--;
                if (count == 0)
                {
                    outImage[i] = image[pos];
                    outImage[i - 1] = image[pos];
                    outImage[i - 2] = image[pos];
                    count = 3;
                    pos++;
                }
            }
        }

        #endregion
    }
}
