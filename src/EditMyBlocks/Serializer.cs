using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using EditMyBlocks.XAML;

namespace EditMyBlocks
{
    /// <summary>
    /// Toolbox files as the XML classes of EditMyBlocks.XAML: read from the file text, written
    /// as UTF-8 bytes with the prefixes a XAML reader expects (x for the XAML namespace, core for
    /// the toolbox settings classes).
    /// </summary>
    public static class Serializer
    {
        public static T Deserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        public static byte[] Serialize(object value)
        {
            var serializer = new XmlSerializer(value.GetType());
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", value is ResourceDictionary ? Namespaces.Presentation : Namespaces.Core);
            namespaces.Add("x", Namespaces.Xaml);
            if (value is ResourceDictionary)
                namespaces.Add("core", Namespaces.Core);

            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(true) };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    serializer.Serialize(writer, value, namespaces);
                }
                return stream.ToArray();
            }
        }
    }
}
