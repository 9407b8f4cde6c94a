/*
 * Reads a robot's declared input and output parameters and settings from its package, and moves
 * argument values to and from a JSON file. GetProperties unpacks the robot archive into a
 * temporary folder, parses the .sherpa JSON inside it, deletes the folder and resets every
 * parameter value to a default for its type. SaveArguments writes In values binary-serialized and
 * Out names with empty values to a new temporary JSON file. LoadArguments reads such a file back
 * into the matching parameters by name and direction, and GetOutResult renders the Out values as
 * tab-separated text. Failures return null, false or an empty string instead of throwing.
 */
using MainHelpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace DiagramDesigner
{
    public class ClassPropertiesObject
    {
        /// <summary>
        /// Obtém as propriedades de um robô
        /// </summary>
        /// <param name="jsonSherpa">Retorna a representação em json do robô</param>
        /// <param name="fileRobot">Caminho do robô</param>
        public static PropertiesObject GetProperties(string fileRobot, out string jsonSherpa)
        {
            // Assigned before anything else so the out parameter is set on every path; it keeps
            // the raw JSON even when a later step returns null.
            jsonSherpa = "";
            try
            {
                string fileSherpa = GetFileSherpa(fileRobot);
                if (fileSherpa.IsEmpty()) return null;

                jsonSherpa = File.ReadAllText(fileSherpa, Encoding.UTF8);

                ProjectObject cProject = JsonConvert.DeserializeObject<ProjectObject>(jsonSherpa);

                try
                {
                    // Only the top level of the extraction folder is searched for the .sherpa
                    // file, so its directory is that whole folder. The folder is removed once the
                    // JSON has been parsed.
                    string path = Path.GetDirectoryName(fileSherpa);
                    ClearDirectory(path);
                    Directory.Delete(path, true);
                }
                catch
                {
                }

                if (cProject == null) return null;
                // Values are always replaced by defaults here; Value is ignored by the serializer
                // and is never read from the JSON.
                foreach (var item in cProject.Properties.InParams)
                    item.Value = GetDefaultValue(item);
                foreach (var item in cProject.Properties.OutParams)
                    item.Value = GetDefaultValue(item);
                return cProject.Properties;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same steps as the file-based overload, but it starts from JSON already in hand and does
        /// no archive or folder work.
        /// </summary>
        public static PropertiesObject GetProperties(string jsonsherpa)
        {
            try
            {
                ProjectObject cProject = JsonConvert.DeserializeObject<ProjectObject>(jsonsherpa);
                if (cProject == null) return null;
                foreach (var item in cProject.Properties.InParams)
                    item.Value = GetDefaultValue(item);
                foreach (var item in cProject.Properties.OutParams)
                    item.Value = GetDefaultValue(item);
                return cProject.Properties;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the Type string to a starting value. Number gives 0.0 as a double, Money gives
        /// decimal zero, and DateTime gives the current time at the moment of the call. Text,
        /// SecureString and unknown types give null. Matching is exact and case-sensitive, so
        /// number falls through to null.
        /// </summary>
        private static object GetDefaultValue(ParamObject item)
        {
            if (item.IsNumber) return 0.0;
            else if (item.IsLogical) return false;
            else if (item.IsText) return null;
            else if (item.IsHashtable) return new System.Collections.Hashtable();
            else if (item.IsDateTime) return DateTime.Now;
            else if (item.IsList) return new List<object>();
            else if (item.IsDataTable) return new System.Data.DataTable();
            else if (item.IsMoney) return decimal.Zero;
            else if (item.IsSecureString) return null;
            else return null;
        }

        /// <summary>
        /// Retorna arquivo .sherpa dentro do robô
        /// </summary>
        private static string GetFileSherpa(string fileRobot)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(fileRobot);
                // The folder name is the robot's file name without extension prefixed with an
                // underscore, so two robots with the same name share a folder.
                string path = Path.Combine(Paths.PathTempData, "_" + name);
                try
                {
                    // Leftovers from an earlier extraction are cleared first so they cannot be
                    // picked up as the .sherpa file.
                    ClearDirectory(path);
                }
                catch
                {
                }
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch
                {
                }
                // The robot file is read as a zip archive, and the null filter extracts every
                // entry.
                FastZip cFastZip = new FastZip();
                cFastZip.ExtractZip(fileRobot, path, null);
                // Only the top level is searched and the first match is taken. With no .sherpa
                // file the indexing throws and null is returned.
                string fileSherpa = Directory.GetFiles(path, "*.sherpa")[0];
                return fileSherpa;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Empties a folder but keeps the folder itself. Each file and subfolder is deleted
        /// separately, so one locked entry does not stop the rest.
        /// </summary>
        private static void ClearDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path)) return;
                var files = Directory.GetFiles(path);

                foreach (var file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }

                var directorys = Directory.GetDirectories(path);
                foreach (var directory in directorys)
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// In values are serialized with Serializer.Binary into the string Value field, while Out
        /// entries carry only their name. Type is left empty for both.
        /// </summary>
        public static string SaveArguments(PropertiesObject properties)
        {
            try
            {
                List<RobotArgument> robotArgumentsList = new List<RobotArgument>();
                foreach (var item in properties.InParams)
                {
                    robotArgumentsList.Add(new RobotArgument()
                    {
                        Name = item.Name,
                        Direction = "In",
                        Value = Serializer.Binary.Serialize(item.Value)
                    });
                }
                foreach (var item in properties.OutParams)
                {
                    robotArgumentsList.Add(new RobotArgument()
                    {
                        Name = item.Name,
                        Direction = "Out",
                        Value = ""
                    });
                }
                // Returns the path of the written file so LoadArguments can read it back; the file
                // is not deleted here.
                string fileRobotArguments = GetTempFile(".json");
                var json = JsonConvert.SerializeObject(robotArgumentsList.ToArray());
                File.WriteAllText(fileRobotArguments, json, Encoding.UTF8);
                return fileRobotArguments;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds names made of [temp], two random 8-character stems and the extension, retrying
        /// until that path does not exist yet. Only existence is checked; the file is not created
        /// here.
        /// </summary>
        private static string GetTempFile(string extension)
        {
            string file;
            do
            {
                file = "[temp]" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + extension;
                file = Path.Combine(Paths.PathTempData, file);
            }
            while (File.Exists(file));
            return file;
        }

        /// <summary>
        /// Wire format of one argument entry; the JsonProperty names fix the JSON keys
        /// independently of the C# member names.
        /// </summary>
        public class RobotArgument
        {
            [JsonProperty("Name")]
            public string Name { get; set; } = "";
            [JsonProperty("Type")]
            public string Type { get; set; } = "";
            [JsonProperty("Direction")]
            public string Direction { get; set; } = "In";
            [JsonProperty("Value")]
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// Matching is by exact Name within the entry's direction. An entry whose name matches
        /// several parameters sets each of them, entries with no match or another direction are
        /// ignored, and parameters absent from the file keep their current values.
        /// </summary>
        public static bool LoadArguments(PropertiesObject properties, string fileRobotArguments)
        {
            try
            {
                string json = File.ReadAllText(fileRobotArguments, Encoding.UTF8);
                RobotArgument[] robotArgumentsList = JsonConvert.DeserializeObject<RobotArgument[]>(json);
                foreach (var robotParameter in robotArgumentsList)
                {
                    if (robotParameter.Direction == "In")
                    {
                        foreach (var item in properties.InParams)
                        {
                            if (robotParameter.Name == item.Name)
                            {
                                // TryDeserialize is used for both directions, so an Out entry is
                                // decoded the same way as an In entry.
                                item.Value = Serializer.Binary.TryDeserialize(robotParameter.Value);
                            }
                        }
                    }
                    if (robotParameter.Direction == "Out")
                    {
                        foreach (var item in properties.OutParams)
                        {
                            if (robotParameter.Name == item.Name)
                            {
                                item.Value = Serializer.Binary.TryDeserialize(robotParameter.Value);
                            }
                        }
                    }
                }
                // Returns true even when no entry matched a parameter; false means reading or
                // parsing the file failed.
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string GetOutResult(PropertiesObject properties)
        {
            try
            {
                if (properties.IsOutParamsEmpty) return "";
                StringBuilder sb = new StringBuilder();
                foreach (var item in properties.OutParams)
                {
                    // Two newlines separate each parameter from the text before it. They are added
                    // before the null check, so a null value still leaves its separator behind.
                    if (sb.Length > 0)
                    {
                        sb.Append(System.Environment.NewLine);
                        sb.Append(System.Environment.NewLine);
                    }
                    if (item.Value == null) continue;
                    // The branch is chosen by runtime type name: DataTable; names containing
                    // Hashtable or Dictionary; names containing List or [] (such as List`1 or
                    // Object[]); otherwise plain formatting of the value.
                    var t = item.Value.GetType().Name;
                    if (t == "DataTable")
                    {
                        // A DataTable becomes a tab-separated header of column names followed by
                        // one tab-separated line per row. For example, columns Id and Name with
                        // one row 1, Ann give Id\tName then 1\tAnn.
                        StringBuilder sbLine = new StringBuilder();
                        var dataTable = (DataTable)item.Value;
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            if (sbLine.Length > 0) sbLine.Append("\t");
                            sbLine.Append(column.ColumnName);
                        }
                        if (sb.Length > 0) sb.Append(System.Environment.NewLine);
                        sb.AppendLine(sbLine.ToString());
                        foreach (DataRow row in dataTable.Rows)
                        {
                            sbLine.Clear();
                            foreach (var cell in row.ItemArray)
                            {
                                if (sbLine.Length > 0) sbLine.Append("\t");
                                sbLine.Append(string.Format("{0}", cell));
                            }
                            if (sb.Length > 0) sb.Append(System.Environment.NewLine);
                            sb.AppendLine(sbLine.ToString());
                        }
                    }
                    else if (t.Contains("Hashtable") || t.Contains("Dictionary"))
                    {
                        // Entries are read through dynamic Key and Value members, which both
                        // DictionaryEntry and KeyValuePair have; an entry lacking them is skipped
                        // by the catch.
                        foreach (dynamic line in (System.Collections.IEnumerable)item.Value)
                        {
                            if (sb.Length > 0) sb.Append(System.Environment.NewLine);
                            try
                            {
                                var key = string.Format("{0}", line.Key);
                                var value = string.Format("{0}", line.Value);
                                sb.AppendLine(key + "\t" + value);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else if (t.Contains("List") || t.Contains("[]"))
                    {
                        foreach (object cell in (System.Collections.IEnumerable)item.Value)
                        {
                            if (sb.Length > 0) sb.Append(System.Environment.NewLine);
                            sb.AppendLine(string.Format("{0}", cell));
                        }
                    }
                    else
                    {
                        // A value that formats to empty text adds nothing beyond the separator
                        // already written.
                        var line = string.Format("{0}", item.Value);
                        if (line.IsNotEmpty())
                        {
                            if (sb.Length > 0) sb.Append(System.Environment.NewLine);
                            sb.Append(line);
                        }
                    }

                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        public class PropertiesObject
        {
            public string Description { get; set; } = "";
            public bool AllowedRunWithoutConfirm { get; set; } = false;
            public List<ParamObject> InParams { get; set; } = new List<ParamObject>();
            public List<ParamObject> OutParams { get; set; } = new List<ParamObject>();
            public List<SettingObject> Settings { get; set; } = new List<SettingObject>();

            /// <summary>
            /// Deep copy by a JSON round trip. Members marked JsonIgnore are not carried over, so
            /// every ParamObject.Value in the copy is null.
            /// </summary>
            internal PropertiesObject Copy()
            {
                return JsonConvert.DeserializeObject<PropertiesObject>(JsonConvert.SerializeObject(this));
            }

            [JsonIgnore]
            public bool IsDescriptionEmpty { get => string.IsNullOrEmpty((Description ?? "").Trim()); }
            [JsonIgnore]
            public bool IsInParamsEmpty { get => InParams == null || InParams.Count == 0; }
            [JsonIgnore]
            public bool IsOutParamsEmpty { get => OutParams == null || OutParams.Count == 0; }

            /// <summary>
            /// Encodes the settings as Name|||Type entries, each ending with ~~~, and then applies
            /// Base64. For example, Url of type Text and Retries of type Number become
            /// Url|||Text~~~Retries|||Number~~~ before encoding. Description is not included.
            /// </summary>
            public string GetSettingsKeys()
            {
                if (Settings == null) return "";
                try
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var item in Settings)
                    {
                        sb.Append(item.Name + "|||" + item.Type + "~~~");
                    }
                    return ClassSystem.ToBase64(sb.ToString());
                }
                catch
                {
                    return "";
                }
            }

            /// <summary>
            /// Reverses GetSettingsKeys: empty pieces are dropped, and entries with fewer than two
            /// parts are skipped. A decoding failure returns an empty list.
            /// </summary>
            internal static List<SettingObject> GetSettings(string SettingsKeys64)
            {
                List<SettingObject> list = new List<SettingObject>();
                try
                {
                    var temp = ClassSystem.FromBase64(SettingsKeys64);
                    var array = temp.Split(new string[] { "~~~" }, System.StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in array)
                    {
                        var array2 = item.Split(new string[] { "|||" }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (array2.Length < 2) continue;
                        list.Add(new SettingObject()
                        {
                            Name = array2[0],
                            Type = array2[1]
                        });
                    }
                }
                catch
                {
                }
                return list;
            }
        }

        /// <summary>
        /// One parameter as declared in the .sherpa JSON; each Is* flag compares Type exactly and
        /// case-sensitively against one fixed name.
        /// </summary>
        public class ParamObject
        {
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public string Description { get; set; } = "";

            [JsonIgnore]
            public bool IsNumber { get => Type == "Number"; }
            [JsonIgnore]
            public bool IsLogical { get => Type == "Logical"; }
            [JsonIgnore]
            public bool IsText { get => Type == "Text"; }
            [JsonIgnore]
            public bool IsHashtable { get => Type == "Hashtable"; }
            [JsonIgnore]
            public bool IsDateTime { get => Type == "DateTime"; }
            [JsonIgnore]
            public bool IsList { get => Type == "List"; }
            [JsonIgnore]
            public bool IsDataTable { get => Type == "DataTable"; }
            [JsonIgnore]
            public bool IsMoney { get => Type == "Money"; }
            [JsonIgnore]
            public bool IsSecureString { get => Type == "SecureString"; }

            /// <summary>
            /// Excluded from JSON, so it holds only values set in code, such as defaults or loaded
            /// arguments.
            /// </summary>
            [JsonIgnore]
            public object Value { get; set; } = null;
        }

        public class SettingObject
        {
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public string Description { get; set; } = "";
        }

        /// <summary>
        /// Top-level shape of the .sherpa JSON; only its Properties object is read.
        /// </summary>
        public class ProjectObject
        {
            public PropertiesObject Properties { get; set; } = new PropertiesObject();
        }
    }
}
