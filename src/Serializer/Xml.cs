using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DiagramDesigner.Serializer
{
    /// <summary>
    /// Objects as XML text, by XmlSerializer and the Xml attributes of their classes.
    /// </summary>
    public static class Xml
    {
        public static string Serialize(object value)
        {
            var serializer = new XmlSerializer(value.GetType());
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var sw = new StringWriter())
            using (var writer = XmlWriter.Create(sw, settings))
            {
                serializer.Serialize(writer, value);
                writer.Flush();
                return sw.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
