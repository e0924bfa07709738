using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace SVNLib.Common
{
    public class ZipHelper
    {
        /// <summary>
        /// Zips everything under dir, with entry names relative to it, into a stream at position 0.
        /// </summary>
        public static Stream ZipDirectory(string dir)
        {
            MemoryStream stream = new MemoryStream();
            FastZip zip = new FastZip();
            zip.CreateEmptyDirectories = true;
            zip.CreateZip(stream, dir, true, (string)null, null, true);
            stream.Position = 0;
            return stream;
        }
    }
}
