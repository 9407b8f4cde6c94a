/*
 * Opens language-specific code editors and compiles code blocks by loading separate assemblies at
 * run time and calling their static methods through reflection. Each ShowEditor method loads the
 * helper and invoke-code assemblies, finds one class by name, and calls its ShowEditor with the
 * block's configuration, the variable list and the project path. It then returns the edited
 * configuration as a string. When the compile-after-close setting is on and the returned text
 * differs from the input, CompileAfterClose calls the same class's CompileLibrary behind a
 * progress window. The nested JSON classes model the saved block configuration, which is
 * serialized as HTML-encoded JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;

namespace DiagramDesigner
{
    /// <summary>
    /// 
    /// 
    /// Json code saved in block:
    /// 
    ///  {"code":"current.id = current.id+1;\r\ncurrent.desc = ParamString1;","variables":[{"psname":"ParamInt32_1","csname":"ParamInt321","type":"int","dir":"In"},{"psname":"ParamString1","csname":"ParamString1","type":"string","dir":"InOut"}],"dlls":["MyLib_1.dll","MyLib_3.dll"],"namespaces":[]}
    /// 
    /// </summary>
    public class ClassInvokeCode
    {
        /// <summary>
        /// Show csharp editor
        /// </summary>
        /// <returns>Returns a json string with code, variables, dlls, namespaces and name.</returns>
        public static string ShowEditorCSharp(string jsonConf, string listVars, string pathProject)
        {
            try
            {
                // Read once before the editor opens, so changing the setting while the editor is
                // open does not affect this call.
                bool IsAutoCompile = Infrastructure.Settings.Instance.CompileInvokeCodeBlocksAfterClose;

                // The returned assembly is discarded; only the loading matters, and it happens
                // before the invoke-code assembly is loaded.
                LoadAssembly(MainHelpers.Paths.FileHelpers, false);
                // LoadAssembly returns null on failure; GetType below then throws a
                // NullReferenceException, which the catch turns into a logged error and an empty
                // result.
                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeCode, false);

                Type typeClass = Assembly.GetType("InvokeCode.ClassCSharp");
                // If the class has no public method of this name, method is null and Invoke throws
                // into the catch; an overloaded name would make GetMethod throw
                // AmbiguousMatchException.
                var method = typeClass.GetMethod("ShowEditor");
                // The null target works only because ShowEditor is static; the four arguments must
                // match its parameters in number and order.
                var result = method.Invoke(null, new object[] { jsonConf, listVars, pathProject, false });

                // Interpolation turns a null result into an empty string, so null and empty are
                // handled alike below.
                string sresult = $"{result}";
                // An empty result skips the compile check and is returned unchanged.
                if (sresult.Length == 0) return sresult;

                // Compile editor with automtic compilation, if a change was done
                if (IsAutoCompile && sresult != jsonConf)
                {
                    // Example: jsonConf is {"code":"a"} and the editor returns {"code":"b"}; with
                    // the setting on, the texts differ, so the library is compiled before
                    // returning. An identical text compiles nothing.
                    CompileAfterClose(typeClass, sresult, pathProject);
                }

                return $"{result}";
            }
            catch (Exception ex)
            {
                // Failures are logged at information level and the caller gets an empty string,
                // the same as an empty editor result.
                App.cLog.Information(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Show python editor
        /// </summary>
        /// <returns>Returns a json string with code, variables, dlls, namespaces and name.</returns>
        public static string ShowEditorPython(string jsonConf, string listVars, string pathProject)
        {
            try
            {
                bool IsAutoCompile = Infrastructure.Settings.Instance.CompileInvokeCodeBlocksAfterClose;

                LoadAssembly(MainHelpers.Paths.FileHelpers, false);
                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeCode, false);

                // Same flow as ShowEditorCSharp, with the Python class of the invoke-code
                // assembly.
                Type typeClass = Assembly.GetType("InvokeCode.ClassPython");
                var method = typeClass.GetMethod("ShowEditor");
                var result = method.Invoke(null, new object[] { jsonConf, listVars, pathProject, false });

                string sresult = $"{result}";
                if (sresult.Length == 0) return sresult;

                // Compile editor with automtic compilation, if a change was done
                if (IsAutoCompile && sresult != jsonConf)
                {
                    CompileAfterClose(typeClass, sresult, pathProject);
                }

                return $"{result}";
            }
            catch (Exception ex)
            {
                App.cLog.Information(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Show java editor
        /// </summary>
        /// <returns>Returns a json string with code, variables, dlls, namespaces and name.</returns>
        public static string ShowEditorJava(string jsonConf, string listVars, string pathProject)
        {
            try
            {
                bool IsAutoCompile = Infrastructure.Settings.Instance.CompileInvokeCodeBlocksAfterClose;

                LoadAssembly(MainHelpers.Paths.FileHelpers, false);
                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeCode, false);

                // Same flow as ShowEditorCSharp, with the Java class.
                Type typeClass = Assembly.GetType("InvokeCode.ClassJava");
                var method = typeClass.GetMethod("ShowEditor");
                var result = method.Invoke(null, new object[] { jsonConf, listVars, pathProject, false });

                string sresult = $"{result}";
                if (sresult.Length == 0) return sresult;

                // Compile editor with automtic compilation, if a change was done
                if (IsAutoCompile && sresult != jsonConf)
                {
                    CompileAfterClose(typeClass, sresult, pathProject);
                }

                return $"{result}";
            }
            catch (Exception ex)
            {
                App.cLog.Information(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Show js editor
        /// </summary>
        /// <returns>Returns a json string with code, variables, dlls, namespaces and name.</returns>
        public static string ShowEditorJavaScript(string jsonConf, string listVars, string pathProject)
        {
            try
            {
                bool IsAutoCompile = Infrastructure.Settings.Instance.CompileInvokeCodeBlocksAfterClose;

                LoadAssembly(MainHelpers.Paths.FileHelpers, false);
                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeCode, false);

                // Same loading and invocation as the other editors, with the JavaScript class.
                Type typeClass = Assembly.GetType("InvokeCode.ClassJavaScript");
                var method = typeClass.GetMethod("ShowEditor");
                var result = method.Invoke(null, new object[] { jsonConf, listVars, pathProject, false });

                string sresult = $"{result}";
                if (sresult.Length == 0) return sresult;

                return $"{result}";
            }
            catch (Exception ex)
            {
                App.cLog.Information(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Show VB editor
        /// </summary>
        /// <returns>Returns a json string with code, variables, dlls, namespaces and name.</returns>
        public static string ShowEditorVB(string jsonConf, string listVars, string pathProject)
        {
            try
            {
                bool IsAutoCompile = Infrastructure.Settings.Instance.CompileInvokeCodeBlocksAfterClose;

                LoadAssembly(MainHelpers.Paths.FileHelpers, false);
                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeCode, false);

                // Same flow as ShowEditorCSharp, with the VB class.
                Type typeClass = Assembly.GetType("InvokeCode.ClassVB");
                var method = typeClass.GetMethod("ShowEditor");
                var result = method.Invoke(null, new object[] { jsonConf, listVars, pathProject, false });

                string sresult = $"{result}";
                if (sresult.Length == 0) return sresult;

                // Compile editor with automtic compilation, if a change was done
                if (IsAutoCompile && sresult != jsonConf)
                {
                    CompileAfterClose(typeClass, sresult, pathProject);
                }

                return $"{result}";
            }
            catch (Exception ex)
            {
                App.cLog.Information(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Compiles the edited code behind a progress window. A compile failure is logged, so the
        /// editor's result is still returned, and the progress window is closed either way.
        /// </summary>
        private static void CompileAfterClose(Type typeClass, string sresult, string pathProject)
        {
            // Progress starts before the try, so the finally always has a started progress to
            // stop.
            App.MainModel.cShowProgress.StartProgress(Languages.Properties.Resources.WaitCompilationFinish);

            try
            {
                // CompileLibrary is looked up on the same class that showed the editor, so each
                // language compiles with its own class.
                var method2 = typeClass.GetMethod("CompileLibrary");
                // The return value of the call is not used; only an exception reaches the log.
                method2.Invoke(null, new object[] { sresult, pathProject });
            }
            catch (Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
            finally
            {
                App.MainModel.cShowProgress.StopProgress();
            }
        }

        /// <summary>
        /// Compile library
        /// </summary>
        public static void CompileLibraryCSharp(string jsonConf, string pathProject)
        {
            try
            {
                
                // Unlike the editor methods, only the invoke-code assembly is loaded here.
                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeCode, false);

                Type typeClass = Assembly.GetType("InvokeCode.ClassCSharp");
                var method = typeClass.GetMethod("CompileLibrary");
                // The result is discarded and any failure is only logged, so the method returns
                // normally either way.
                var result = method.Invoke(null, new object[] { jsonConf, pathProject });
            }
            catch (Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
        }

        /// <summary>
        /// Compile library
        /// </summary>
        public static void CompileLibraryPython(string jsonConf, string pathProject)
        {
            try
            {
                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeCode, false);

                // Same as CompileLibraryCSharp, with the Python class.
                Type typeClass = Assembly.GetType("InvokeCode.ClassPython");
                var method = typeClass.GetMethod("CompileLibrary");
                var result = method.Invoke(null, new object[] { jsonConf, pathProject });
            }
            catch (Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
        }

        /// <summary>
        /// Compile library
        /// </summary>
        public static void CompileLibraryVB(string jsonConf, string pathProject)
        {
            try
            {

                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeCode, false);

                // Same as CompileLibraryCSharp, with the VB class.
                Type typeClass = Assembly.GetType("InvokeCode.ClassVB");
                var method = typeClass.GetMethod("CompileLibrary");
                var result = method.Invoke(null, new object[] { jsonConf, pathProject });
            }
            catch (Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
        }

        /// <param name="listVars">List of variable as per Json key = name, value = type</param>
        public static string ShowWindowEditor(string jsonConf, string listVars)
        {
            try
            {
                // The window library is loaded first, then the window editor assembly, whose
                // WindowEditor.ClassMain.ShowEditor receives only the configuration and the
                // variable list.
                LoadAssembly(MainHelpers.Paths.FileInvokeShowWindowLib, false);
                var Assembly = LoadAssembly(MainHelpers.Paths.FileInvokeShowWindow, false);

                Type typeClass = Assembly.GetType("WindowEditor.ClassMain");
                var method = typeClass.GetMethod("ShowEditor");
                var result = method.Invoke(null, new object[] { jsonConf, listVars });

                return $"{result}";
            }
            catch
            {
                // Unlike the code editors, failures here are not logged; any exception yields an
                // empty string.
                return "";
            }
        }

        // Loads the assembly
        static System.Reflection.Assembly LoadAssembly(string file, bool asBytes = false)
        {
            // Every caller in this class passes false, so assemblies are loaded by path;
            // Assembly.LoadFrom returns the already loaded assembly for a path loaded before, so
            // repeated editor openings reuse it.
            try
            {
                if (asBytes == true)
                {
                    // The byte branch reads the whole file and loads the image from memory, so the
                    // loaded assembly has no file location.
                    byte[] b = System.IO.File.ReadAllBytes(file);
                    return System.Reflection.Assembly.Load(b);
                }
                else
                {
                    string path = file;
                    return System.Reflection.Assembly.LoadFrom(path);
                }
            }
            catch
            {
                // Any failure, such as a missing file or a bad image, returns null; callers use
                // the result without a check and fail inside their own catch.
                return null;
            }
        }

        /// <summary>
        /// Json code saved in block:
        /// 
        ///  {"code":"current.id = current.id+1;\r\ncurrent.desc = ParamString1;","variables":[{"psname":"ParamInt32_1","csname":"ParamInt321","type":"int","dir":"In"},{"psname":"ParamString1","csname":"ParamString1","type":"string","dir":"InOut"}],"dlls":["MyLib_1.dll","MyLib_3.dll"],"namespaces":[]}
        /// 
        /// </summary>
        public class JsonCSharp
        {
            /// <summary>
            /// The JSON names are fixed by JsonProperty, so renaming these properties leaves the
            /// saved format unchanged.
            /// </summary>
            [JsonProperty("code")]
            public string Code { get; set; } = "";

            /// <summary>
            /// A freshly constructed object has null lists but an empty Code, until Initialize or
            /// Deserialize fills them.
            /// </summary>
            [JsonProperty("variables")]
            public List<CSVariable> Variables { get; set; } = null;

            [JsonProperty("dlls")]
            public List<string> Dlls { get; set; } = null;

            [JsonProperty("namespaces")]
            public List<string> Namespaces { get; set; } = null;

            internal void Initialize()
            {
                // Code can still be null after deserialization when the JSON holds "code":null, so
                // it is reset too.
                if (Code == null) Code = "";
                if (Variables == null) Variables = new List<CSVariable>();
                if (Dlls == null) Dlls = new List<string>();
                if (Namespaces == null) Namespaces = new List<string>();
            }

            internal string Serialize()
            {
                // Example: Code "a" with empty lists serializes to
                // {"code":"a","variables":[],"dlls":[],"namespaces":[]}, and HtmlEncode turns each
                // quote into &quot;, so the returned text holds no raw quotes, angle brackets or
                // ampersands.
                string value = JsonConvert.SerializeObject(this);
                value = HttpUtility.HtmlEncode(value);
                return value;
            }

            internal static JsonCSharp Deserialize(string value)
            {
                JsonCSharp result = new JsonCSharp();

                try
                {
                    // Decoding reverses the HtmlEncode in Serialize; plain JSON without entities
                    // passes through unchanged, so both forms can be read.
                    value = HttpUtility.HtmlDecode(value);
                    result = JsonConvert.DeserializeObject<JsonCSharp>(value);
                    // DeserializeObject returns null for input such as the literal null; a fresh
                    // object replaces it.
                    if(result== null) result = new JsonCSharp();
                } catch
                {
                }

                // This also runs after a parse failure, when result is still the object created
                // above, so the caller always gets a non-null Code and non-null lists.
                result.Initialize();
                return result;
            }
        }

        /// <summary>
        /// One block variable: PSName and CSName are stored separately, as in the sample where
        /// ParamInt32_1 maps to ParamInt321.
        /// </summary>
        public class CSVariable
        {
            [JsonProperty("psname")]
            public string PSName { get;  set; } = "";

            [JsonProperty("csname")]
            public string CSName { get; set; } = "";

            /// <summary>
            /// These defaults apply to entries whose JSON omits type or dir, so such a variable
            /// becomes an In string.
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; } = "string";

            [JsonProperty("dir")]
            public string Direction { get; set; } = "In";

            /// <summary>
            /// Excluded from JSON, so a value assigned here never reaches the saved block.
            /// </summary>
            [JsonIgnore]
            public object Value { get; set; } = null;

            /// <summary>
            /// Copies only the four serialized properties; Value stays null in the copy.
            /// </summary>
            internal CSVariable Copy()
            {
                return new CSVariable()
                {
                    PSName = this.PSName,
                    CSName = this.CSName,
                    Direction = this.Direction,
                    Type = this.Type,
                };
            }
        }

        /// <summary>
        /// Json code saved in block:
        /// 
        ///  {"code":"current.id = current.id+1;\r\ncurrent.desc = ParamString1;","variables":[{"psname":"ParamInt32_1","vbname":"ParamInt321","type":"int","dir":"In"},{"psname":"ParamString1","vbname":"ParamString1","type":"string","dir":"InOut"}],"dlls":["MyLib_1.dll","MyLib_3.dll"],"namespaces":[]}
        /// 
        /// </summary>
        public class JsonVB
        {
            /// <summary>
            /// Same layout and encoding as JsonCSharp; only the variable class differs, and it
            /// stores its name under vbname instead of csname.
            /// </summary>
            [JsonProperty("code")]
            public string Code { get; set; } = "";

            [JsonProperty("variables")]
            public List<VBVariable> Variables { get; set; } = null;

            [JsonProperty("dlls")]
            public List<string> Dlls { get; set; } = null;

            [JsonProperty("namespaces")]
            public List<string> Namespaces { get; set; } = null;

            internal void Initialize()
            {
                if (Code == null) Code = "";
                if (Variables == null) Variables = new List<VBVariable>();
                if (Dlls == null) Dlls = new List<string>();
                if (Namespaces == null) Namespaces = new List<string>();
            }

            internal string Serialize()
            {
                string value = JsonConvert.SerializeObject(this);
                value = HttpUtility.HtmlEncode(value);
                return value;
            }

            internal static JsonVB Deserialize(string value)
            {
                JsonVB result = new JsonVB();

                try
                {
                    value = HttpUtility.HtmlDecode(value);
                    // Same fallbacks as JsonCSharp.Deserialize: a parse failure or null result
                    // still yields an initialized object.
                    result = JsonConvert.DeserializeObject<JsonVB>(value);
                    if (result == null) result = new JsonVB();
                }
                catch
                {
                }

                result.Initialize();
                return result;
            }
        }

        public class VBVariable
        {
            [JsonProperty("psname")]
            public string PSName { get; set; } = "";

            [JsonProperty("vbname")]
            public string VBName { get; set; } = "";

            [JsonProperty("type")]
            public string Type { get; set; } = "string";

            [JsonProperty("dir")]
            public string Direction { get; set; } = "In";

            [JsonIgnore]
            public object Value { get; set; } = null;

            /// <summary>
            /// Like CSVariable.Copy, Value is not copied.
            /// </summary>
            internal VBVariable Copy()
            {
                return new VBVariable()
                {
                    PSName = this.PSName,
                    VBName = this.VBName,
                    Direction = this.Direction,
                    Type = this.Type,
                };
            }
        }
    }
}
