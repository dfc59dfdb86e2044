using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json.Linq;
using ScanningRemote;
using ScanningRemote.Lib;
using Xunit;

namespace ScanningRemote.Tests
{
    // One class: the sensors are chosen through process-wide environment variables, and the kept
    // scans live in ScannerController's static dictionary, so these tests must not run side by side.
    public class ScannerTests : IDisposable
    {
        /// <summary>
        /// Built from Program's own builder, so routes and services match the running program;
        /// xUnit makes a new instance, and so a new server, for each test.
        /// </summary>
        private readonly TestServer _server = new TestServer(Program.CreateWebHostBuilder(new string[0]));
        private readonly HttpClient _client;

        public ScannerTests()
        {
            _client = _server.CreateClient();
            // Environment variables are process-wide, so without this a sensor set by an earlier
            // test would still be attached.
            Environment.SetEnvironmentVariable("LUMIDIGM_SENSOR_IMAGE", null);
            Environment.SetEnvironmentVariable("SUPREMA_SENSOR_IMAGE", null);
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        // A thumb on the sensor: dark ridges across a light background; blank is one grey all over.
        private static string SensorImage(int width, int height, bool blank = false)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var image = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.FromArgb(200, 200, 200));
                // Three black rows in every eight, from row 0: rows 0-2, 8-10, 16-18 and so on are
                // ridges; the blank check in the condition skips them all.
                for (var y = 0; !blank && y < height; y += 8)
                {
                    graphics.FillRectangle(Brushes.Black, 0, y, width, 3);
                }

                image.Save(file, ImageFormat.Png);
            }

            return file;
        }

        private JObject Post(string path, HttpStatusCode expected)
        {
            // The status is asserted before the body is read, and only an OK body is parsed as
            // JSON; any other status gives null.
            var response = _client.PostAsync(path, new StringContent("")).Result;
            Assert.Equal(expected, response.StatusCode);
            var body = response.Content.ReadAsStringAsync().Result;
            return expected == HttpStatusCode.OK ? JObject.Parse(body) : null;
        }

        private static Bitmap Thumb(JObject scan)
        {
            return new Bitmap(new MemoryStream(Convert.FromBase64String((string)scan["thumbJpegImage"])));
        }

        [Fact]
        public void TestAndValuesAnswer()
        {
            Assert.Equal("true 1.0.3.0", _client.GetStringAsync("/Scanner/Test").Result);
            Assert.Equal("[\"value1\",\"value2\"]", _client.GetStringAsync("/api/values").Result);
        }

        [Fact]
        public void LumidigmScansBothThumbsAndKeepsTheirWsq()
        {
            // 352 by 544 is narrower and taller than 512, so both padding and cropping are
            // exercised.
            Environment.SetEnvironmentVariable("LUMIDIGM_SENSOR_IMAGE", SensorImage(352, 544));

            var left = Post("/Scanner/Left", HttpStatusCode.OK);
            Assert.Equal(new Size(512, 512), Thumb(left).Size);
            var right = Post("/Scanner/Right", HttpStatusCode.OK);
            Assert.Equal(new Size(512, 512), Thumb(right).Size);

            var kept = Post("/Scanner/1", HttpStatusCode.OK);
            Assert.Equal("Lumi", (string)kept["supremaDeviceModel"]);
            Assert.Equal("LUMI-STAND-IN-1", (string)kept["supremaDeviceSerial"]);
            var wsq = Convert.FromBase64String((string)kept["leftThumbWsqImage"]);
            Assert.Equal(512 * 512, wsq.Length);
            // Padding is (512 - 352) / 2 = 80 white columns on each side, so in row 0 index 79 is
            // pad and index 80 is the first image pixel.
            Assert.Equal(255, wsq[79]);  // the white pad left of the 352 pixels wide image
            Assert.Equal(0, wsq[80]);    // a ridge: rows 16 to 527 of 544 are kept, and row 16 is dark
            Assert.Equal(wsq, Convert.FromBase64String((string)kept["rightThumbWsqImage"]));
        }

        [Fact]
        public void BlankOrMissingSensorIsRefused()
        {
            // With neither variable set, no sensor is attached, and the request is expected to be
            // refused.
            Post("/Scanner/Right", HttpStatusCode.BadRequest);

            Environment.SetEnvironmentVariable("LUMIDIGM_SENSOR_IMAGE", SensorImage(352, 544, blank: true));
            Post("/Scanner/Left", HttpStatusCode.BadRequest);
            var error = Assert.Throws<Exception>(() =>
                new LumidigmScannerHelper().GetImageFromFingerPrintScanner(out _, out _, new Size(512, 512)));
            Assert.Equal("NFIQ Score is not valid. Please rescan", error.Message);
        }

        [Fact]
        public void SupremaIsTheFallback()
        {
            Environment.SetEnvironmentVariable("SUPREMA_SENSOR_IMAGE", SensorImage(300, 400));

            var left = Post("/Scanner/Left", HttpStatusCode.OK);
            // The Suprema thumb is expected at the sensor's own 300 by 400, not padded or cropped
            // to 512.
            Assert.Equal(new Size(300, 400), Thumb(left).Size);

            var kept = Post("/Scanner/1", HttpStatusCode.OK);
            Assert.Equal("SUPREMA-STAND-IN-1", (string)kept["supremaDeviceSerial"]);
            Assert.Equal("STAND_IN", (string)kept["supremaDeviceModel"]);
            // Raw pixels: one byte for each of the 300 * 400 pixels.
            Assert.Equal(300 * 400, Convert.FromBase64String((string)kept["leftThumbWsqImage"]).Length);

            var helper = new SupremaFingerPrintHelper();  // one helper scans twice
            Assert.True(helper.GetImageFromFingerPrintScanner(out _, out _, new Size(512, 512)));
            Assert.True(helper.GetImageFromFingerPrintScanner(out var wsq, out _, new Size(512, 512)));
            Assert.Equal(300 * 400, wsq.Length);
        }

        [Fact]
        public void ImagesArePaddedWhiteAndCroppedAboutTheirMiddle()
        {
            var helper = new LumidigmScannerHelper();
            var image = new byte[] { 1, 2, 3, 4, 5, 6 };  // 2 wide, 3 high

            // Width 2 becomes 4: one white column on each side of each row, so {1,2} becomes
            // {255,1,2,255}.
            Assert.Equal(new byte[] { 255, 1, 2, 255, 255, 3, 4, 255, 255, 5, 6, 255 },
                helper.PadImageHorizontally(image, 8, 2, 4));
            // Height 3 becomes 5: one white row of two bytes above the image and one below.
            Assert.Equal(new byte[] { 255, 255, 1, 2, 3, 4, 5, 6, 255, 255 },
                helper.PadImageVertically(image, 8, 2, 3, 5));
            // Cropping to 1 row drops (3 - 1) / 2 = 1 row from the top and keeps row 1, {3,4}.
            Assert.Equal(new byte[] { 3, 4 }, helper.CropImageVerticallyEqual(image, 8, new Size(2, 3), 1));
            // Cropping 4 columns to 2 drops (4 - 2) / 2 = 1 column on the left, so each row keeps
            // columns 1 and 2: {2,3} and {6,7}.
            Assert.Equal(new byte[] { 2, 3, 6, 7 },
                helper.CropImageHorizontallyEqual(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8, new Size(4, 2), 2));
            // A pad target narrower than the image and a crop target taller than it are both
            // expected to throw.
            Assert.Throws<InvalidOperationException>(() => helper.PadImageHorizontally(image, 8, 2, 1));
            Assert.Throws<InvalidOperationException>(() => helper.CropImageVerticallyEqual(image, 8, new Size(2, 3), 4));
        }
    }
}
