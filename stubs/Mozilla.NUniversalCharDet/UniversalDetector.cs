// Stand-in for Mozilla.NUniversalCharDet (not served by NuGet): the members FileHandler calls,
// handing the detection on to Ude.NetStandard's CharsetDetector.
using Ude;

namespace Mozilla.NUniversalCharDet
{
    public class UniversalDetector
    {
        private readonly CharsetDetector detector = new CharsetDetector();

        public UniversalDetector(object listener)
        {
        }

        public void HandleData(byte[] buf, int offset, int length)
        {
            detector.Feed(buf, offset, length);
        }

        public void DataEnd()
        {
            detector.DataEnd();
        }

        public string GetDetectedCharset()
        {
            return detector.Charset;
        }
    }
}
