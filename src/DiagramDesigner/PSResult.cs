/*
 * Carries the outcome of an operation: an error flag, a message and up to four string results,
 * serialized as XML attributes. The static factories fill either the error fields or Result.
 * Numbers use ToString, booleans are lowercase, and tables, collections, rectangles and AssetItem
 * go through Serializer.Binary into a string. The Raw* properties and IsContextLengthExceeded are
 * ignored by XML, so they are lost after a Serialize and Deserialize round trip.
 */
using System;
using System.Data;
using System.Drawing;
using System.Xml.Serialization;
using static DiagramDesigner.ClassOrchestrator;

namespace DiagramDesigner
{
    [XmlRoot("PSResult")]
    public class PSResult
    {
        [XmlAttribute("IsError")]
        public bool IsError { get; set; } = false;

        [XmlAttribute("ErrorMessage")]
        public string ErrorMessage { get; set; } = "";

        [XmlAttribute("Result")]
        public string Result { get; set; } = "";

        /// <summary>
        /// These default to null rather than "", so XmlSerializer leaves them out of the XML until
        /// they are set.
        /// </summary>
        [XmlAttribute("Result2")]
        public string Result2 { get; set; } = null;

        [XmlAttribute("Result3")]
        public string Result3 { get; set; } = null;

        [XmlAttribute("Result4")]
        public string Result4 { get; set; } = null;

        [XmlIgnore]
        public object RawResult { get; set; } = null;
        [XmlIgnore]
        public object RawResult2 { get; set; } = null;
        [XmlIgnore]
        public object RawResult3 { get; set; } = null;
        [XmlIgnore]
        public object RawResult4 { get; set; } = null;

        [XmlIgnore]
        public bool IsContextLengthExceeded { get; set; } = false;

        public static PSResult Error(string message)
        {
            return new PSResult()
            {
                IsError = true,
                ErrorMessage = message,
            };
        }
        public static PSResult InternalError(string message)
        {
            return new PSResult()
            {
                IsError = true,
                ErrorMessage = "ERRORCONST_INTERNALBLOCKERROR: " + message,
            };
        }
        /// <summary>
        /// Only the first inner exception is appended, and extraData goes in front. For example,
        /// message "A", inner "B" and extraData "X" give "(X) : A : B".
        /// </summary>
        public static PSResult Error(Exception ex, string extraData = null)
        {
            string msg = ex.Message;
            if (ex.InnerException != null) msg += " : " + ex.InnerException.Message;
            if (!string.IsNullOrEmpty(extraData)) msg = "(" + extraData + ") : " + msg;
            return new PSResult()
            {
                IsError = true,
                ErrorMessage = msg
            };
        }

        public static PSResult Success()
        {
            return new PSResult();
        }
        /// <summary>
        /// Result stays empty, so ToString and Serialize carry nothing of obj.
        /// </summary>
        public static PSResult SuccessRaw(object obj)
        {
            return new PSResult()
            {
                RawResult = obj
            };
        }
        public static PSResult Success(string value)
        {
            return new PSResult()
            {
                Result = value
            };
        }
        public static PSResult Success(int value)
        {
            return new PSResult()
            {
                Result = value.ToString()
            };
        }
        public static PSResult Success(DataTable value)
        {
            return new PSResult()
            {
                Result = Serializer.Binary.Serialize(value)
            };
        }
        public static PSResult Success(System.Collections.Hashtable value)
        {
            return new PSResult()
            {
                Result = Serializer.Binary.Serialize(value)
            };
        }
        public static PSResult Success(System.Collections.Generic.Dictionary<string, string> value)
        {
            return new PSResult()
            {
                Result = Serializer.Binary.Serialize(value)
            };
        }
        public static PSResult Success(AssetItem value)
        {
            return new PSResult()
            {
                Result = Serializer.Binary.Serialize(value)
            };
        }
        public static PSResult Success(System.Collections.Generic.List<string> value)
        {
            return new PSResult()
            {
                Result = Serializer.Binary.Serialize(value)
            };
        }
        /// <summary>
        /// Gives "true" or "false" in lowercase, not bool.ToString's capitalised "True" or "False".
        /// </summary>
        public static PSResult Success(bool r)
        {
            return new PSResult()
            {
                Result = r.ToString().ToLower()
            };
        }
        public static PSResult Success(Rectangle rect)
        {
            return new PSResult()
            {
                Result = Serializer.Binary.Serialize(rect)
            };
        }
        public string Serialize()
        {
            return Serializer.Xml.Serialize(this);
        }

        /// <summary>
        /// Any parse failure returns null instead of throwing, so callers must check for null.
        /// </summary>
        public static PSResult Deserialize(string value)
        {
            try
            {
                return Serializer.Xml.Deserialize<PSResult>(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A success returns Result alone; Result2 to Result4 and the raw values are not included.
        /// </summary>
        public override string ToString()
        {
            if (IsError) return "ERROR: " + ErrorMessage;
            else return Result;
        }
    }

}
