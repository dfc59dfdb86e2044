/*
 * Holds one capture's JPEG and WSQ bytes, an error message and its NFIQ score.
 */
namespace ScanningRemote.Lib
{
    public class BiometricFingerPrintCaptureResult
    {
        public byte[] JpegBytes { get; set; }
        public byte[] WsqBytes { get; set; }
        public string ErrorMessage { get; set; }
        public uint NfiqScore { get; set; }
    }
}
