using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace DiagramDesigner.Serializer
{
    /// <summary>
    /// Values kept as text: the object in .NET binary form, written as Base64. Diagram variables
    /// of the types Text, List, Hashtable, Dictionary and DataTable, and the robot's complex
    /// results, are stored so.
    /// </summary>
    public static class Binary
    {
        public static string Serialize(object value)
        {
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, value);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// The object the text holds; throws when the text is not a serialized value.
        /// </summary>
        public static object Deserialize(string value)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(value)))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }

        /// <summary>
        /// The value of a variable that the robot reports (a Models.Var): the object its Value
        /// text holds, or that text when it is plain.
        /// </summary>
        public static object Deserialize(object variable)
        {
            if (variable == null || variable is string)
                return Deserialize((string)variable);
            return TryDeserialize(((dynamic)variable).Value as string);
        }

        /// <summary>
        /// The object the text holds, or the text itself when it is plain text.
        /// </summary>
        public static object TryDeserialize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            try
            {
                return Deserialize(value);
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Like TryDeserialize: the object, or the text when it holds none.
        /// </summary>
        public static object Deserialize2(string value) => TryDeserialize(value);

        /// <summary>
        /// Whether the text is a serialized value.
        /// </summary>
        public static bool Check(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            try
            {
                Deserialize(value);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
