/*
 * Provides XML helpers: pulling the first complete element out of a text buffer, and XmlSerializer
 * round trips between objects and XElement. The untyped FromXElement picks a model type by
 * matching the element's local name against the XmlRoot names of a fixed type list. It shares a
 * lock-guarded serializer cache across calls.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace DiagramDesigner.Infrastructure
{
    static class XmlExtensions
    {
        /// <summary>
        /// Scans for the first top-level element by pushing the index of each opening '&lt;' and
        /// popping on '/&gt;' or '&lt;/'. When the stack empties, it extends the span to the next
        /// '&gt;' and cuts that span out of the builder. Example:
        /// "ab&lt;x&gt;&lt;y/&gt;&lt;/x&gt;cd" returns "&lt;x&gt;&lt;y/&gt;&lt;/x&gt;" and leaves
        /// "abcd". A read past either end of the text, or a pop on an empty stack, is caught and
        /// gives false.
        /// </summary>
        public static bool IsXML(this StringBuilder stringBuilder, out string xml)
        {
            string data = stringBuilder.ToString();
            Stack<int> st = new Stack<int>();
            int begin = 0, end = 0;
            bool isfound = false;
            xml = "";
            for (int i = 0; i < data.Length; i++)
            {
                try
                {
                    char c = data[i];

                    if (c == '<' && data[i + 1] != '/')
                    {
                        st.Push(i);
                    }
                    else if ((c == '>' && data[i - 1] == '/')
                        || (c == '/' && data[i - 1] == '<'))
                    {
                        begin = st.Pop();
                        if (st.Count == 0)
                        {
                            for (int j = i; j < data.Length; j++)
                            {
                                if (data[j] == '>')
                                {
                                    end = j + 1;
                                    isfound = true;
                                    xml = data.Substring(begin, end - begin);
                                    stringBuilder.Remove(begin, end - begin);
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return isfound;
        }

        public static System.Xml.Linq.XElement ToXElement<T>(this T obj)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (TextWriter streamWriter = new StreamWriter(memoryStream))
                {
                    var xmlSerializer = new XmlSerializer(typeof(T));
                    var xmlSerializerNamespaces = new XmlSerializerNamespaces();
                    // Mapping an empty prefix to an empty namespace keeps the serializer from
                    // adding its default xmlns declarations to the root.
                    xmlSerializerNamespaces.Add("", "");

                    var writer = System.Xml.XmlWriter.Create(streamWriter,
                        new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true });
                    xmlSerializer.Serialize(writer, obj, xmlSerializerNamespaces);
                    return System.Xml.Linq.XElement.Parse(System.Text.Encoding.UTF8.GetString(memoryStream.ToArray()));
                }
            }
        }

        /// <summary>
        /// Deserializes as T directly through a reader over the element, with no type lookup or
        /// caching.
        /// </summary>
        public static T FromXElement<T>(this System.Xml.Linq.XElement xElement)
        {
            var xmlSerializer = new XmlSerializer(typeof(T));
            return (T)xmlSerializer.Deserialize(xElement.CreateReader());
        }

        /// <summary>
        /// The candidate types for untyped deserialization; each is also passed as an extra type to
        /// every cached serializer.
        /// </summary>
        static Type[] knownTypes = {typeof(Models.State), typeof(Models.LogItem)
            , typeof(Models.Var), typeof(Models.Block), typeof(Models.BlockList)
            , typeof(Models.PSInfo) };

        static Dictionary<Type, XmlSerializer> serializerCache = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// The element's local name must equal the XmlRoot element name of one known type. The
        /// serializer for that type is built once, with all known types, and reused afterwards.
        /// </summary>
        public static object FromXElement(this System.Xml.Linq.XElement xElement)
        {
            Type type = knownTypes
                .FirstOrDefault(t => t.GetCustomAttributes(typeof(XmlRootAttribute), true)
                    .OfType<XmlRootAttribute>()
                    .Any(a => a.ElementName == xElement.Name.LocalName));

            XmlSerializer serializer;
            // The lock lets concurrent callers share the cache; the framework does not cache
            // serializers that are created with extra types.
            lock (serializerCache)
            {
                if (!serializerCache.TryGetValue(type, out serializer))
                {
                    serializer = new XmlSerializer(type, knownTypes);
                    serializerCache[type] = serializer;
                }
            }
            return serializer.Deserialize(xElement.CreateReader());
        }

    }
}
