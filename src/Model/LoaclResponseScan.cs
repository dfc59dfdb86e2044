/*
 * Per-scan reply: the record key and the captured image bytes.
 */
namespace ScanningRemote.Model
{
    public class LoaclResponseScan
    {
        public int Id { get; set; }

        public byte[] ThumbJpegImage { get; set; }
    }
}
