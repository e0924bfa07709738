using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SVNLib
{
    public class XmlHelper
    {
        /// <summary>
        /// Deserializes a file read in the given encoding; xmlns is the document's default
        /// namespace, empty when it has none.
        /// </summary>
        public static T XmlDeserializeFromFile<T>(string fileName, Encoding encoding, string xmlns)
        {
            using (StreamReader reader = new StreamReader(fileName, encoding))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T), xmlns);
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
