// Stand-in for the maker's GenLib library (GenLib.Utils): written from its callers in src/.
using System.IO;
using System.Text;
using System.Xml.Serialization;
using GenLib.Serialization;

namespace GenLib.Utils
{
    /// <summary>Objects kept in files as XmlSerializer output, encrypted with EncryptionManagement.</summary>
    public static class XmlFileHelper
    {
        /// <summary>The object stored in the file, or default(T) when there is no such file.</summary>
        public static T LoadFromXmlEncrypted<T>(string path)
        {
            if (!File.Exists(path))
                return default(T);

            string xml = EncryptionManagement.DecryptFromBase64(File.ReadAllText(path, Encoding.UTF8).Trim());
            if (string.IsNullOrEmpty(xml))
                return default(T);

            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        public static void SaveToXmlEncrypted<T>(string path, T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            string xml;
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                xml = writer.ToString();
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

            File.WriteAllText(path, EncryptionManagement.EncryptToBase64(xml), Encoding.UTF8);
        }
    }
}
