using System.IO;
using System.Xml.Serialization;

namespace CYRINO.Common.XML
{
    /// <summary>
    /// Reads and writes an object as an XML file with XmlSerializer (state files and lists).
    /// </summary>
    public static class ObjectXMLSerializer<T> where T : class
    {
        public static T Load(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public static void Save(T serializableObject, string path)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, serializableObject);
            }
        }
    }
}
