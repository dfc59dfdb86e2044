/*
 * Shared scan record holding the Base64 WSQ images of both thumbs plus the last device's model,
 * serial and SDK version.
 */
namespace ScanningRemote.Model
{
    public class LoaclResponseResult
    {
        public string SupremaDeviceSerial { get; set; }

        public string SupremaSdkVersion { get; set; }

        public string SupremaDeviceModel { get; set; }

        public string LeftThumbWsqImage { get; set; }

        public string RightThumbWsqImage { get; set; }
    }
}
