namespace Velrovia.IO {
    using System;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Reads and writes objects as XML with XmlSerializer.
    /// </summary>
    public static class XmlSerializerUtil {
        public static T LoadAbsolute<T>(string path) {
            using (FileStream stream = File.OpenRead(path)) {
                return Load<T>(stream);
            }
        }

        /// <summary>
        /// extraTypes are the derived classes the XML may name (xsi:type) where a base class is
        /// declared.
        /// </summary>
        public static T Load<T>(Stream stream, params Type[] extraTypes) {
            XmlSerializer serializer = new XmlSerializer(typeof(T), extraTypes);
            return (T)serializer.Deserialize(stream);
        }

        public static void SaveAbsolute<T>(string path, T obj) {
            using (FileStream stream = File.Create(path)) {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }
    }
}
