/*
 * Exposes a local HTTP API that captures a thumbprint from an attached fingerprint scanner and
 * keeps the latest results in memory. Each scan request gets a device from GetDevice, which
 * prefers the Lumidigm helper and falls back to the Suprema helper. The request returns the
 * captured bitmap as image bytes and stores the WSQ image as Base64, with the device model, serial
 * and SDK version. Every request shares one static dictionary entry under the constant key 1, so
 * Left and Right fill separate fields of the same record and GetScanner returns that combined
 * record. Other endpoints return a fixed probe string and restart the hosting Windows service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ScanningRemote.Lib;
using ScanningRemote.Model;
using static ScanningRemote.Lib.LumidigmScannerHelper;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.ServiceProcess;

namespace ScanningRemote.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class ScannerController : ControllerBase
    {
        /// <summary>
        /// Fixed key for every stored result; no endpoint takes its key from the request.
        /// </summary>
        private const int Id = 1;

        /// <summary>
        /// Static, so it outlives each controller instance and lasts for the life of the process;
        /// nothing removes entries.
        /// </summary>
        private static Dictionary<int, LoaclResponseResult> dictionary = new Dictionary<int, LoaclResponseResult>();

        [HttpPost("{id}")]
        public ActionResult<LoaclResponseResult> GetScanner()
        {
            // The {id} route value is not bound, so lookup always uses key 1, and before any Left
            // or Right scan succeeds the answer is 404.
            if (!dictionary.TryGetValue(Id, out var result))
            {
                return NotFound();
            }

            return Ok(result);
        }

        [HttpGet("Test")]
        public ActionResult<LoaclResponseResult> TestScanner()
        {
            return Ok("true 1.0.3.0");
        }

        [HttpPost("Left")]
        public ActionResult<LoaclResponseScan> LeftThumb()
        {
            try
            {
                var result = new LoaclResponseScan();
                result.Id = Id;

                byte[] wsqImage;
                var device = this.GetDevice();

                device.GetImageFromFingerPrintScanner(out wsqImage, out var bitmapImage, new Size(DesiredWidth, DesiredHeight));

                // The bytes stored in ThumbJpegImage are BMP-encoded, because Save is given
                // ImageFormat.Bmp. A null bitmap, from a failed Suprema capture or a Lumidigm
                // encoding error, makes Save throw, and the catch turns that into a 400.
                using (MemoryStream mStream = new MemoryStream())
                {
                    bitmapImage.Save(mStream, ImageFormat.Bmp);
                    bitmapImage.Dispose();
                    result.ThumbJpegImage = mStream.ToArray();
                }

                // Creates the shared record on the first scan; later scans update its fields in
                // place, so a Right scan keeps an earlier Left image.
                if (!dictionary.ContainsKey(result.Id))
                {
                    dictionary.Add(result.Id, new LoaclResponseResult());
                }

                dictionary[result.Id].LeftThumbWsqImage = Convert.ToBase64String(wsqImage);
                dictionary[result.Id].SupremaDeviceModel = device.DeviceModel;
                dictionary[result.Id].SupremaDeviceSerial = device.DeviceSerial;
                dictionary[result.Id].SupremaSdkVersion = device.SdkVersion;

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any failure, including device errors and a rejection for poor quality, yields an
                // empty 400 with no detail.
                return BadRequest();
            }
        }

        [HttpPost("Right")]
        public ActionResult<LoaclResponseScan> RightThumb()
        {
            try
            {
                var result = new LoaclResponseScan();
                result.Id = Id;
                byte[] wsqImage;
                var device = this.GetDevice();

                // Unlike LeftThumb, this returns 400 when the chosen device is not enabled; since
                // GetDevice only returns Suprema after Lumidigm was disabled, this means neither
                // device is usable.
                if (!device.DeviceEnabled)
                {
                    return BadRequest();
                }

                device.GetImageFromFingerPrintScanner(out wsqImage, out var bitmapImage, new Size(DesiredWidth, DesiredHeight));

                using (MemoryStream mStream = new MemoryStream())
                {
                    bitmapImage.Save(mStream, ImageFormat.Bmp);
                    bitmapImage.Dispose();
                    result.ThumbJpegImage = mStream.ToArray();
                }

                if (!dictionary.ContainsKey(result.Id))
                {
                    dictionary.Add(result.Id, new LoaclResponseResult());
                }

                dictionary[result.Id].RightThumbWsqImage = Convert.ToBase64String(wsqImage);
                dictionary[result.Id].SupremaDeviceModel = device.DeviceModel;
                dictionary[result.Id].SupremaDeviceSerial = device.DeviceSerial;
                dictionary[result.Id].SupremaSdkVersion = device.SdkVersion;

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        [HttpGet("Recycle")]
        public ActionResult<LoaclResponseScan> RecycleService()
        {
            var serviceController = new ServiceController("ScanningRemote");
            try
            {
                if (serviceController.Status.Equals(ServiceControllerStatus.Running) ||
                    serviceController.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    // Stopping the service ends this process: a process of its own stops and starts it.
                    Process.Start("cmd.exe", "/c net stop ScanningRemote & net start ScanningRemote");
                    return Ok();
                }

                // Reached when the service is neither running nor start-pending. WaitForStatus has
                // no timeout, so a stop in progress is awaited before Start.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);

                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running);

                return Ok();
            }
            catch
            {
                return BadRequest();
            }
            finally
            {
                serviceController.Dispose();
            }
        }

        /// <summary>
        /// Constructing LumidigmScannerHelper loads its native libraries and initialises the
        /// sensor, which sets DeviceEnabled. If that fails, a Suprema helper is returned whether or
        /// not it is enabled, so callers must check DeviceEnabled themselves.
        /// </summary>
        private IFingerPrint GetDevice()
        {
            IFingerPrint device = new LumidigmScannerHelper();
            if (device != null && device.DeviceEnabled)
            {
                return device;
            }

            device = new SupremaFingerPrintHelper();

            return device;
        }
    }
}
