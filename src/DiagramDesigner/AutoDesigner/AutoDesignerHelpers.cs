/*
 * Loads block prototypes from the main toolbox XAML, matches them against diagram prototype code,
 * and runs external tools that turn diagrams into PowerShell and PowerShell back into diagrams.
 * InitializeBlockPrototypes fills the static palette list and then the flat Step2 list.
 * CollectBlockPrototypesStep3 and FindBlockPrototype both read that Step2 list, so they return
 * nothing useful until initialization has run. The external converters and powershell.exe run as
 * hidden child processes with redirected streams and a ten-second wait. The remaining helpers read
 * cached PowerShell and arguments from diagram files, normalise selectors, and summarise xlsx and
 * docx files as text.
 */
using ConvertToPS;
using DiagramDesigner.Models;
using ExcelDataReader;
using MainHelpers;
using Newtonsoft.Json;
using OpenXmlHelpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using System.Xml;

namespace DiagramDesigner.AutoDesigner
{
    public static class AutoDesignerHelpers
    {
		/// <summary>
		/// One property of a toolbox block, read from a Property element; its attributes default to
		/// empty strings so the string checks below never meet null.
		/// </summary>
		private class PropertyPrototype
		{
			public string CatalogName { get; set; } = "";
			public string Name { get; set; } = "";
			public string ValueType { get; set; } = "";
			public string ProtoName { get; set; } = "";
			public string EnumVariants { get; set; } = "";


			/// <summary>
			/// Builds the property's signature text: an optional "[ValueType] " prefix, then the
			/// enum variants in parentheses, or else ProtoName, falling back to Name. Example:
			/// ValueType "string", Name "Text" gives "[string] Text"; the same property with
			/// EnumVariants "A|B" gives "[string] (A|B)".
			/// </summary>
			internal string GetName()
			{
				string value = "";
				if (ValueType.Length > 0) value = '[' + ValueType + ']' + ' ';
				// An Output property discards any ValueType prefix and is always marked "[ref] ",
				// so ValueType "int" with Name "Count" gives "[ref] Count".
				if (CatalogName == "Output") value = "[ref] ";
                // Enum variants take priority over both ProtoName and Name, so neither name
                // appears in the result.
                if (EnumVariants.Length > 0) return value + '(' + EnumVariants + ')';
                if (ProtoName.Length==0) value += Name; else value += ProtoName;
                return value;
			}
		}
		/// <summary>
		/// One toolbox item of a palette, with its properties. ToolboxName is not read from the
		/// item's XML; the owning palette assigns it after parsing.
		/// </summary>
		private class BlockPrototype
		{
			public string ToolboxName { get; set; } = "";
			public string InternalName { get; set; } = "";
			public string DerivedFrom { get; set; } = "";
			public string ProtoName { get; set; } = "";
			public string PathStyle { get; set; } = "";
			public List<PropertyPrototype> Properties { get; set; } = new List<PropertyPrototype>();
			public override string ToString()
			{
				return ToolboxName + '_' + InternalName;
			}
			/// <summary>
			/// Copies the item's attributes and appends one PropertyPrototype for each Property
			/// found under the "core" namespace prefix, which the caller must register in objNSMan.
			/// </summary>
			internal void ParseXml(XmlNode elXml, XmlNamespaceManager objNSMan)
			{
				this.InternalName = attr(elXml, "InternalName");
				this.DerivedFrom = attr(elXml, "DerivedFrom");
				this.ProtoName = attr(elXml, "ProtoName");
				this.PathStyle = attr(elXml, "PathStyle");
				XmlNodeList xmlNodes = elXml.SelectNodes("core:ToolboxItemSettings.Properties/core:PropertiesCollection/core:Property", objNSMan);
				foreach (XmlNode xmlNode in xmlNodes)
				{
					PropertyPrototype pp = new PropertyPrototype();
					pp.CatalogName = attr(xmlNode, "CatalogName");
					pp.Name = attr(xmlNode, "Name");
					pp.ValueType= attr(xmlNode, "ValueType");
					pp.ProtoName = attr(xmlNode, "ProtoName");
					pp.EnumVariants = attr(xmlNode, "EnumVariants");
					Properties.Add(pp);
				}
			}
			/// <summary>
			/// Keeps a block only when its PathStyle contains "Rectangle" and its ProtoName is not
			/// "Ignore". An empty PathStyle or any other shape marks the block as ignored.
			/// </summary>
			internal bool IsIgnore()
			{
				string value = PathStyle.Trim();
                if (value.Length == 0) return true;
                int index = value.IndexOf("Rectangle");
                if (index == -1) return true;
                string value2 = ProtoName.Trim();
                if (value2 == "Ignore") return true;
                return false;
            }
			/// <summary>
			/// Short name used first when searching diagram code: ProtoName if it is set, otherwise
			/// the bare InternalName.
			/// </summary>
			internal string GetName()
			{
                if (ProtoName.Length == 0) return InternalName;
				return ProtoName;
            }
			/// <summary>
			/// Qualified name: ProtoName if set, otherwise ToolboxName and InternalName joined by
			/// an underscore, for example "Excel_Open".
			/// </summary>
			internal string GetPrototypeName()
			{
                if (ProtoName.Length == 0) return ToolboxName + '_' + InternalName;
                return ProtoName;
            }
			/// <summary>
			/// Like GetPrototypeName, but does not add the toolbox prefix when InternalName already
			/// contains ToolboxName. With toolbox "Excel", InternalName "ExcelOpen" stays
			/// "ExcelOpen", while "Open" becomes "Excel_Open".
			/// </summary>
			internal string GetPrototypeNameWithCheck()
			{
				if (ProtoName.Length == 0)
				{
					int index = InternalName.IndexOf(ToolboxName);
                    if (index == -1) return ToolboxName + '_' + InternalName; else return InternalName;
				}
				return ProtoName;
            }
			/// <summary>
			/// Builds a call-like signature from the properties that are Required, Output, or have
			/// a ProtoName, joined by ", ". Example: "Excel_Open([string] Path, [ref] Result)".
			/// With no such properties only the prototype name is returned, without parentheses.
			/// </summary>
			internal string GetNameWithProperties()
			{
				string parameters = "";
				foreach (PropertyPrototype pp in Properties)
				{
                    // Optional properties that have no ProtoName of their own are left out of the
                    // signature.
                    if (pp.CatalogName != "Required" && pp.CatalogName != "Output" && pp.ProtoName.Length==0) continue;
                    if (parameters.Length > 0) parameters += ", ";
					parameters += pp.GetName();
				}
				string result = "";
                parameters = parameters.Trim();
                if (parameters.Length > 0)
				{
					result = GetPrototypeName() + '(' + parameters + ')';
				}
				else
				{
					result = GetPrototypeName();
                }

                return result;
			}
        }
		/// <summary>
		/// One palette (ToolboxSettings element) that has an alias description, holding the blocks
		/// kept from it.
		/// </summary>
		private class PaletteAliasDescriptionItem
		{
            public string Index { get; set; } = "";
            public string Name { get; set; } = "";
			public string ToolboxName { get; set; } = "";
			public string AliasDescription { get; set; } = "";
            public List<BlockPrototype> Blocks { get; set; } = new List<BlockPrototype>();

			/// <summary>
			/// Reads the palette name and alias, then parses every toolbox item and keeps only the
			/// blocks that IsIgnore accepts.
			/// </summary>
			internal void ParseXml(XmlNode elXml, XmlNamespaceManager objNSMan)
			{
				Name = attr(elXml, "Name");
				// The toolbox prefix is the palette name with spaces removed, for example "Web
				// Browser" becomes "WebBrowser"; a non-empty ProtoName attribute replaces it.
				ToolboxName = Name.Replace(" ", "");
				AliasDescription = attr(elXml, "AliasDescription");
				string s = attr(elXml, "ProtoName");
				if (s.Length > 0) ToolboxName = s;
				XmlNodeList xmlNodes = elXml.SelectNodes("core:ToolboxSettings.ItemsSettings/core:ToolboxItemSettingsCollection/core:ToolboxItemSettings", objNSMan);
				foreach (XmlNode xmlNode in xmlNodes)
				{
					BlockPrototype bp = new BlockPrototype();
					bp.ParseXml(xmlNode, objNSMan);
					// ToolboxName is assigned before IsIgnore and before any naming call, because
					// the prefixed names depend on it.
					bp.ToolboxName = ToolboxName;
					if (bp.IsIgnore())
					{
						continue;
					}
					Blocks.Add(bp);
				}
			}
		}
		/// <summary>
		/// Extension that reads an attribute value and turns a missing attribute or a null value
		/// into "", so callers can test Length without null checks.
		/// </summary>
		public static string attr(this XmlNode node, string name)
		{
			XmlAttribute an = node.Attributes[name];
			if (an == null) return ""; else return an.Value ?? "";
		}
		/// <summary>
		/// Palettes with a non-empty AliasDescription, in document order, filled by
		/// InitializeBlockPrototypes.
		/// </summary>
		private static List<PaletteAliasDescriptionItem> PaletteAliasDescription = new List<PaletteAliasDescriptionItem>();
		/// <summary>
		/// Flat list of every kept block from all palettes, rebuilt by CollectBlockPrototypesStep2
		/// and read by FindBlockPrototype and both Step3 methods.
		/// </summary>
		private static List<BlockPrototype> BlockPrototypesStep2 = new List<BlockPrototype>();
		private static List<string> ToolboxNameStep2 = new List<string>();
		/// <summary>
		/// Subset of Step2 blocks whose names were found in the last diagram code passed to a Step3
		/// method; each Step3 call clears and refills it.
		/// </summary>
		private static List<BlockPrototype> BlockPrototypesStep3 = new List<BlockPrototype>();
		private static List<string> ToolboxNameStep3 = new List<string>();

		/// <summary>
		/// Linear search of Step2 by exact InternalName. Returns the checked prototype name of the
		/// first match, or "" when nothing matches or initialization has not run.
		/// </summary>
		public static string FindBlockPrototype(string internalName)
		{
			foreach(BlockPrototype protoitem in BlockPrototypesStep2)
			{
				if (protoitem.InternalName == internalName)
				{
					return protoitem.GetPrototypeNameWithCheck();
				}
			}
			return "";
		}
		/// <summary>
		/// Parses MainToolbox.xaml from the external toolboxes folder into the palette list,
		/// applies the overrides from the "DerivedBlocks" palette, and then flattens the result
		/// into Step2. Any exception is swallowed, which leaves the lists as far as parsing got.
		/// </summary>
		public static void InitializeBlockPrototypes()
		{
            try
            {
                string path = System.IO.Path.Combine(Paths.PathExternalToolboxes, "MainToolbox.xaml");
                XmlDocument document = new XmlDocument();
                document.Load(path);
                XmlNamespaceManager objNSMan = new XmlNamespaceManager(document.NameTable);
                // The XPath queries use the "core" prefix, which must map to the CLR namespace URI
                // that the toolbox XAML declares.
                objNSMan.AddNamespace("core", "clr-namespace:ToolboxDesigner.Core;assembly=DiagramDesigner");
                // Index numbers the accepted palettes 1, 2, 3… in document order; palettes without
                // an alias do not use up a number.
                int index = 1;
                XmlNodeList elements = document.SelectNodes("//core:ToolboxSettings", objNSMan);
                foreach (XmlNode xmlNode in elements)
                {
                    string name = attr(xmlNode, "Name");
                    string aliasdescription = attr(xmlNode, "AliasDescription").Trim();
                    if (aliasdescription.Length > 0)
                    {
                        PaletteAliasDescriptionItem item = new PaletteAliasDescriptionItem();
                        item.ParseXml(xmlNode, objNSMan);
                        item.Index = index.ToString();
                        PaletteAliasDescription.Add(item);
                        index++;
                    }
                    // The DerivedBlocks palette can only override blocks from palettes already
                    // collected above it in the document, because it is applied at the moment it
                    // is reached.
                    if (name == "DerivedBlocks")
                    {
                        PaletteAliasDescriptionItem itemDerivedBlocks = new PaletteAliasDescriptionItem();
						itemDerivedBlocks.ParseXml(xmlNode, objNSMan);
						foreach(PaletteAliasDescriptionItem item in PaletteAliasDescription)
						{
							foreach(BlockPrototype protobase in item.Blocks)
							{
								foreach (BlockPrototype protoderived in itemDerivedBlocks.Blocks)
								{
									// A derived block overrides the base block whose InternalName
									// matches its DerivedFrom. It takes over the base ProtoName,
									// and it also overrides the CatalogName, ValueType and
									// ProtoName of each base property that has the same Name.
									if (protoderived.DerivedFrom == protobase.InternalName)
									{
										protobase.ProtoName = protoderived.ProtoName;
                                        foreach (PropertyPrototype pbase in protobase.Properties)
										{
											foreach(PropertyPrototype pderived in protoderived.Properties)
											{
												if (pderived.Name== pbase.Name)
												{
													pbase.CatalogName = pderived.CatalogName;
													pbase.ValueType = pderived.ValueType;
													pbase.ProtoName = pderived.ProtoName;
                                                }
											}
										}
                                    }
								}
							}
						}
                    }
                }
                // Runs only after every palette and override is processed, so Step2 always
                // reflects the overridden prototypes.
                CollectBlockPrototypesStep2();
            }
            catch
            {

            }
		}
		/// <summary>
		/// Concatenates the blocks of every palette into Step2 and records each distinct
		/// ToolboxName once, in first-seen order.
		/// </summary>
		private static void CollectBlockPrototypesStep2()
		{
			BlockPrototypesStep2.Clear();
			ToolboxNameStep2.Clear();
			foreach (PaletteAliasDescriptionItem item in PaletteAliasDescription)
			{
				BlockPrototypesStep2.AddRange(item.Blocks);
				if (!ToolboxNameStep2.Contains(item.ToolboxName))
				{
					ToolboxNameStep2.Add(item.ToolboxName);
				}
            }
		}
		/// <summary>
		/// Finds which Step2 blocks occur in the given prototype code and returns their full
		/// signatures from GetNameWithProperties. Any exception returns whatever was collected so
		/// far.
		/// </summary>
		internal static List<string> CollectBlockPrototypesStep3(string diagram_prototype_code)
		{
			List<string> result= new List<string>();
			try
			{
                BlockPrototypesStep3.Clear();
                ToolboxNameStep3.Clear();

                foreach (BlockPrototype protoitem in BlockPrototypesStep2)
                {
                    // The short name is tried first, then the prefixed checked name. Only the
                    // first occurrence of each name is examined.
                    string prototypename = protoitem.GetName();
                    int position = diagram_prototype_code.IndexOf(prototypename);

					if (position == -1)
					{
						prototypename = protoitem.GetPrototypeNameWithCheck();
                        position = diagram_prototype_code.IndexOf(prototypename);
                    }

					if (position == -1)
					{
						continue;
					}
					// Whole-word check: a match that is directly followed by a letter is treated
					// as part of a longer name and rejected. For example, "Click" found inside
					// "ClickImage" is followed by 'I' and is skipped. A match at the very end of
					// the code is accepted.
					position += prototypename.Length;
					if (position < diagram_prototype_code.Length)
					{
						string nextsym = diagram_prototype_code.Substring(position, 1);
						if (Char.IsLetter(nextsym, 0))
						{
							continue;
						}
					}
					BlockPrototypesStep3.Add(protoitem);
					if (!ToolboxNameStep3.Contains(protoitem.ToolboxName)) ToolboxNameStep3.Add(protoitem.ToolboxName);
                }

				foreach (BlockPrototype protoitem in BlockPrototypesStep3)
				{
					result.Add(protoitem.GetNameWithProperties());
                }
            }
			catch
			{

            }
            return result;
		}
        /// <summary>
        /// Same matching as CollectBlockPrototypesStep3, and it fills the same shared Step3 lists.
        /// The only difference is that it returns the bare prototype names from GetPrototypeName
        /// instead of signatures.
        /// </summary>
        internal static List<string> CollectBlockPrototypesStep3_(string diagram_prototype_code)
        {
            List<string> result = new List<string>();
            try
            {
                BlockPrototypesStep3.Clear();
                ToolboxNameStep3.Clear();

                foreach (BlockPrototype protoitem in BlockPrototypesStep2)
                {
                    string prototypename = protoitem.GetName();
                    int position = diagram_prototype_code.IndexOf(prototypename);

                    if (position == -1)
                    {
                        prototypename = protoitem.GetPrototypeNameWithCheck();
                        position = diagram_prototype_code.IndexOf(prototypename);
                    }

                    if (position == -1)
                    {
                        continue;
                    }
                    position += prototypename.Length;
                    if (position < diagram_prototype_code.Length)
                    {
                        string nextsym = diagram_prototype_code.Substring(position, 1);
                        if (Char.IsLetter(nextsym, 0))
                        {
                            continue;
                        }
                    }
                    BlockPrototypesStep3.Add(protoitem);
                    if (!ToolboxNameStep3.Contains(protoitem.ToolboxName)) ToolboxNameStep3.Add(protoitem.ToolboxName);
                }

                foreach (BlockPrototype protoitem in BlockPrototypesStep3)
                {
                    result.Add(protoitem.GetPrototypeName());
                }
            }
            catch
            {

            }
            return result;
        }
        /// <summary>
        /// Walks the diagram paths, skipping any file whose name without extension equals
        /// nameDiagram. It returns the raw PSCache text of the first other file, or "" if that file
        /// has no PSCache node, so no later file is examined. Load errors also yield "".
        /// </summary>
        internal static string GetPSCodeDiagram(List<string> fullList, string nameDiagram)
		{
			try
			{
				foreach (string pathDiagram in fullList)
				{
					string filename = System.IO.Path.GetFileNameWithoutExtension(pathDiagram);
					if (filename == nameDiagram)
					{
						continue;
					}

					XmlDocument xdoc = new XmlDocument();
					xdoc.Load(pathDiagram);
					XmlNode xmlNode = xdoc.SelectSingleNode("//Root/PSCache");
					if (xmlNode != null)
					{
                        return xmlNode.InnerText;
                    }
					else
					{
						return "";
					}
				}
			}
			catch
			{}
			return "";
		}
        /// <summary>
        /// Reads the PSCache node of one diagram file and decodes it with ClassSystem.FromBase64.
        /// Returns the literal "Empty" when the node is missing, its text is empty, or loading or
        /// decoding throws.
        /// </summary>
        internal static string GetPSCodeDiagram(string currentPath)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(currentPath);
                XmlNode xmlNode = xdoc.SelectSingleNode("//Root/PSCache");
                if (xmlNode != null)
                {
					if (xmlNode.InnerText.IsEmpty()) 
					{ return "Empty"; }
					return ClassSystem.FromBase64(xmlNode.InnerText);
                }
				return "Empty";
            }
            catch
			{ }
			return "Empty";
        }
        /// <summary>
        /// Запускаем Sherpa2PS и с помощью класса Source в Sherpa2PS.exe (потомок AbstractConvertPS)
        /// создаём код на PowerShell. По этому коду создаётся блок блок-схемы и данные в PowerShellPanel.
        /// Этот метод используется когда в рабочую область программы вносится новая блок схема из
        /// редактора Auto Designer и перед этим была удалена существующая схема. При этом дерево
        /// экземпляров блоков и данные для Intellisence нужно обновить по данным новой программы.
        /// </summary>
        internal static string GeneratePSCodeDiagram(string fileDiagram)
		{
			// Any failure, including a process that cannot start or a missing output file, returns
			// the same "Empty" marker that callers also get for a non-zero exit code.
			try
			{
                // The converter receives three quoted arguments: the diagram file, a fresh
                // temporary .ps1 file to write into, and the toolbox XAML path.
                string pathPS = Paths.GetTempFile(".ps1");

                var psi = new ProcessStartInfo()
				{
					FileName = Paths.FileSherpa2PS,
					WindowStyle = ProcessWindowStyle.Hidden,
					CreateNoWindow = true,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					RedirectStandardInput = true
				};
				string pthToolbox = System.IO.Path.Combine(Paths.PathExternalToolboxes, "MainToolbox.xaml");
                psi.Arguments = $"\"{fileDiagram}\" \"{pathPS}\" \"{pthToolbox}\"";

                Process execProcess = new Process() { StartInfo = psi };
                execProcess.Start();
                using (var outputReader = new StreamReader(execProcess.StandardOutput.BaseStream, Encoding.UTF8))
                {
                    using (var errorReader = new StreamReader(execProcess.StandardError.BaseStream, Encoding.UTF8))
                    {
                        // Both streams are drained asynchronously before waiting, so a child that
                        // fills one pipe buffer cannot block while this side waits for it to exit.
                        Task<string> errorTask = errorReader.ReadToEndAsync();
                        Task<string> outputTask = outputReader.ReadToEndAsync();
						execProcess.WaitForExit(10000);

                        string errorsSb = errorTask.Result;
                        string outputSb = outputTask.Result;
                        
                        // A bare "[]" from the tool is treated as no output.
                        if (errorsSb == "[]") errorsSb = "";
                        if (outputSb == "[]") outputSb = "";

                        // In test mode the tool's error and output text are saved next to the
                        // diagram for inspection.
                        if (Paths.IsAutoDesignerTest)
                        {
                            WriteToProjectPath(fileDiagram, errorsSb, outputSb);
                        }

                        if (execProcess.ExitCode != 0)
                        {
                            return "Empty";
                        }
                    }
                }
                // On success the generated script is read from the temporary file, not from
                // standard output.
                string tmp= File.ReadAllText(pathPS, System.Text.Encoding.UTF8);
				return tmp;
            }
			catch
			{}
			return "Empty";
		}


        /// <summary>
        /// Collects the ProcessArguments of the ProcessContainer block whose DiagramName equals
        /// nameDiagram (ignoring case), searching every file except the one named nameDiagram. It
        /// returns as soon as the first matching argument list is parsed, or an empty list if none
        /// is found. A bad file is skipped by the inner catch.
        /// </summary>
        internal static List<DiagramArgument> GetArgumentsDiagram(List<string> fullList, string nameDiagram)
        {
            List<DiagramArgument> result = new List<DiagramArgument> ();
            try
            {
                foreach (string pathDiagram in fullList)
                {
                    string filename = System.IO.Path.GetFileNameWithoutExtension(pathDiagram);

                    if (filename == nameDiagram)
                    {
                        continue;
                    }
					try
					{
						XmlDocument xdoc = new XmlDocument();
						xdoc.Load(pathDiagram);
                        XmlNodeList elements = xdoc.SelectNodes("//Root/DesignerItems/DesignerItem/Content");

                        foreach (XmlNode xmlNode in elements)
						{
							// Each Content element holds a serialized block as escaped XML text,
							// so it is parsed again as its own XML document.
							string DataToken0 = xmlNode.InnerText;
                            XmlDocument xdoc0 = new XmlDocument();
                            xdoc0.LoadXml(DataToken0);
							if (xdoc0.DocumentElement.Attributes["InternalName"].Value== "ProcessContainer") 
							{
                                //Получим DiagramName
                                XmlNodeList elements0 = xdoc0.GetElementsByTagName("ToolboxItemSettings.Properties");
                                // Only the first child of the first properties element is scanned,
                                // and its children are the individual properties.
                                foreach (XmlNode xmlNode0 in elements0[0].ChildNodes[0].ChildNodes)
                                {
                                    if (xmlNode0.Attributes["Name"].Value == "DiagramName")
									{
										string name = xmlNode0.Attributes["Value"].Value;
										name = name.Trim(new char[] { '\"' });
										// A container for another diagram stops this scan at its
										// DiagramName. ProcessArguments is therefore only read
										// when it comes after a matching DiagramName or when
										// DiagramName is absent.
										if (!name.Equals(nameDiagram, StringComparison.OrdinalIgnoreCase))
										{
											break;
										}
                                    }

									if (xmlNode0.Attributes["Name"].Value == "ProcessArguments")
									{
                                        // The value is stored with surrounding quotes and HTML
                                        // entities, so it is trimmed and decoded before being
                                        // deserialized as a JSON array of DiagramArgument.
                                        string argumentsJson = xmlNode0.Attributes["Value"].Value;
                                        argumentsJson = argumentsJson.Trim(new char[] { '\"' });
                                        argumentsJson = HttpUtility.HtmlDecode(argumentsJson);

                                        DiagramArgument[] args = JsonConvert.DeserializeObject<DiagramArgument[]>(argumentsJson);
										result.AddRange(args);

                                        return result;
                                    }
                                }
                            }
						}
					}
					catch
					{

					}
				}
			}
			catch
			{
			}
			return result;
        }
		/// <summary>
		/// Sends PowerShell source to the script utility on standard input to build a diagram file,
		/// and returns a result object. Timeouts, non-zero exit codes and exceptions all come back
		/// as Critical results rather than as thrown exceptions.
		/// </summary>
		internal static ClassPowerShellCnv.CallScriptUtilResult CreateDiagram(string sourceCode, string fileDiagram)
		{
            try
			{
                var psi = new ProcessStartInfo()
				{
					FileName = Paths.FileScriptUtil,
                    WindowStyle = ProcessWindowStyle.Hidden,
					CreateNoWindow = true,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					RedirectStandardInput = true
				};
                string pthToolbox = System.IO.Path.Combine(Paths.PathExternalToolboxes, "MainToolbox.xaml");
                psi.Arguments = $"\"{fileDiagram}\" \"{pthToolbox}\"";
                // Any markdown code fence is removed before the source is sent and before it is
                // stored in SessionData.
                sourceCode = CropCode(sourceCode);

                Process execProcess = new Process() { StartInfo = psi };
                execProcess.Start();
                using (execProcess)
                using (var outputReader = new StreamReader(execProcess.StandardOutput.BaseStream, Encoding.UTF8))
                {
                    using (var errorReader = new StreamReader(execProcess.StandardError.BaseStream, Encoding.UTF8))
                    {
                        Task<string> errorTask = errorReader.ReadToEndAsync();
                        Task<string> outputTask = outputReader.ReadToEndAsync();
                        // Disposing the writer closes the child's standard input, which gives the
                        // utility its end of input. The readers are already draining, so a large
                        // write cannot block on a full output pipe.
                        using (var inputWriter = new StreamWriter(execProcess.StandardInput.BaseStream, Encoding.UTF8))
                        {
                            sourceCode.GetLines().ToList().ForEach(line => inputWriter.WriteLine(line));
                        }
                        // When the child exceeds ten seconds it is killed;
                        // InvalidOperationException is ignored because the process may exit
                        // between the check and the kill.
                        if (!execProcess.WaitForExit(10000))
                        {
                            try { execProcess.Kill(); } catch (InvalidOperationException) { }
                            return ClassPowerShellCnv.CallScriptUtilResult.Critical("Process did not finish within 10 seconds");
                        }
                        if (execProcess.ExitCode != 0)
						{
							return ClassPowerShellCnv.CallScriptUtilResult.Critical("Returned exit code: " + execProcess.ExitCode);
                        }
						string errorsSb = errorTask.Result;
						string outputSb = outputTask.Result;
						if (errorsSb == "[]") errorsSb = "";
						if (outputSb == "[]") outputSb = "";

						if (Paths.IsAutoDesignerTest)
						{
							if (errorsSb.Length > 0)
							{
								App.cLog.Log($"errorsSb: {errorsSb}");
                            }
							if (outputSb.Length > 0)
							{
                                App.cLog.Log($"outputSb: {outputSb}");
                            }
                        }


                        // The result is built from the error stream text alone. Standard output is
                        // only logged, and only in test mode.
                        ClassPowerShellCnv.CallScriptUtilResult callResult = ClassPowerShellCnv.CallScriptUtilResult.Create(errorsSb);
						// The cropped source is stored encrypted as the result's session data.
						callResult.SessionData = ClassSystem.Crypt(sourceCode);
						return callResult;
                    }
                }
            }
			catch (Exception ex)
			{
				return ClassPowerShellCnv.CallScriptUtilResult.Critical(ex);
			}
        }
        /// <summary>
        /// Метод используется при отладке программы, чтобы можно было в файле проекта Sherpa2PS обнаруживать
        /// ошибки и тем самым находить причины неудачного преобразования block-структры в код на PowerShell
        /// </summary>
        private static void WriteToProjectPath(string fileDiagram, string code, string errorsSb, string outputSb)
        {
            try
            {
                // Files are written beside the diagram. While "<name>_code.txt" exists, all three
                // names get the next numeric suffix (_1, _2, …) so earlier captures are not
                // overwritten. Empty texts produce no file.
                string path = Path.GetDirectoryName(fileDiagram);
                string name = Path.GetFileNameWithoutExtension(fileDiagram);

                string pathErrors = Path.Combine(path, name + "_code.txt");
                string pathResult = Path.Combine(path, name + "_errors.txt");
                string pathOutput = Path.Combine(path, name + "_output.txt");

                int index = 1;
                while (File.Exists(pathErrors))
                {
                    pathErrors = Path.Combine(path, $"{name}_code_{index}.txt");
                    pathResult = Path.Combine(path, $"{name}_errors_{index}.txt");
                    pathOutput = Path.Combine(path, $"{name}_output_{index}.txt");
                    index++;
                }
                if (code.IsNotEmpty()) File.WriteAllText(pathErrors, code, Encoding.UTF8);

                if (errorsSb.IsNotEmpty()) File.WriteAllText(pathResult, errorsSb, Encoding.UTF8);

                if (outputSb.IsNotEmpty()) File.WriteAllText(pathOutput, outputSb, Encoding.UTF8);
            }
            catch
            { }
        }
        /// <summary>
        /// Метод используется при отладке программы, чтобы можно было в файле проекта Sherpa2PS обнаруживать
        /// ошибки и тем самым находить причины неудачного преобразования block-структры в код на PowerShell
        /// </summary>
        private static void WriteToProjectPath(string fileDiagram, string errorsSb, string outputSb)
        {
            try
            {
                string path = Path.GetDirectoryName(fileDiagram);
                string name = Path.GetFileNameWithoutExtension(fileDiagram);

                string pathErrors = Path.Combine(path, name + "_code.txt");
                string pathResult = Path.Combine(path, name + "_errors.txt");
                string pathOutput = Path.Combine(path, name + "_output.txt");

                int index = 1;
                while (File.Exists(pathErrors))
                {
                    pathErrors = Path.Combine(path, $"{name}_code_{index}.txt");
                    pathResult = Path.Combine(path, $"{name}_errors_{index}.txt");
                    pathOutput = Path.Combine(path, $"{name}_output_{index}.txt");
                    index++;
                }

                if (errorsSb.IsNotEmpty()) File.WriteAllText(pathResult, errorsSb, Encoding.UTF8);

                if (outputSb.IsNotEmpty()) File.WriteAllText(pathOutput, outputSb, Encoding.UTF8);
            }
            catch
            { }
        }



        /// <summary>
        /// Extracts the body of the first "```powershell" fence. Example: "text
        /// ```powershell\nGet-Date\n``` more" gives "Get-Date". Without an opening fence the input
        /// is returned unchanged; without a closing fence, everything after the opening fence is
        /// returned, trimmed.
        /// </summary>
        private static string CropCode(string sourceCode)
        {
            string tokenStart = "```powershell";
            string tokeEnd = "```";

            int startInd = sourceCode.IndexOf(tokenStart);
            if (startInd < 0) return sourceCode;
            startInd += tokenStart.Length;
            sourceCode = sourceCode.Substring(startInd).Trim();
            int endInd = sourceCode.IndexOf(tokeEnd);
            if (endInd < 0) return sourceCode;
            sourceCode = sourceCode.Substring(0, endInd).Trim();
            return sourceCode;
        }

        /// <summary>
        /// Runs a command through powershell.exe and returns its standard output, putting error
        /// text into error. On any exception, including the timeout, it returns "" and sets error
        /// to the exception message; the temporary script is deleted in every case.
        /// </summary>
        internal static string ExecutePowerShellCommand(string command, out string error)
        {
            error = "";
            string tempScriptPath = null;

            try
            {
                if (string.IsNullOrWhiteSpace(command))
                    throw new ArgumentException("Команда не задана.", nameof(command));

                // Accepts a full "powershell[.exe]
                // [-NoProfile|-NonInteractive|-NoLogo|-ExecutionPolicy X]* -Command \"…\"" line
                // and takes only the quoted script. Any other text is treated as the script
                // itself.
                Match match = Regex.Match(
                    command,
                    @"^\s*powershell(?:\.exe)?\s+(?:(?:-(?:NoProfile|NonInteractive|NoLogo)|-ExecutionPolicy\s+[A-Za-z]+)\s+)*-Command\s+""(?<script>[\s\S]*)""\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                string script = match.Success ? match.Groups["script"].Value : command;
                // That quoted path to the workbook in the current directory is rewritten as a
                // Join-Path expression on $PWD.Path.
                script = script.Replace("'${PWD}\\Книга1.xlsx'", "(Join-Path $PWD.Path 'Книга1.xlsx')");
                // The wrapper forces UTF-8 console output, hides progress records, and turns every
                // error into a terminating one. The catch writes the error record to stderr and
                // exits with code 1, so a script failure shows up in both the error text and the
                // exit code.
                string wrappedScript =
@"[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)
$ProgressPreference = 'SilentlyContinue'
$ErrorActionPreference = 'Stop'
try {
    & {
" + script + @"
    }
} catch {
    [Console]::Error.WriteLine(($_ | Out-String))
    exit 1
}";

                // A unique file name per call keeps concurrent invocations from overwriting each
                // other's script.
                tempScriptPath = Path.Combine(
                    Path.GetTempPath(),
                    "ps-command-" + Guid.NewGuid().ToString("N") + ".ps1");

                // The script is written with a UTF-8 byte order mark so that Windows PowerShell
                // reads non-ASCII text such as the Cyrillic file name correctly.
                File.WriteAllText(tempScriptPath, wrappedScript, new UTF8Encoding(true));

                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + tempScriptPath + "\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                    StandardErrorEncoding = new UTF8Encoding(false),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = App.MainModel.Project.ProjectFile.DirectoryName,
                };

                using (Process process = Process.Start(psi))
                {
                    if (process == null) throw new InvalidOperationException("Не удалось запустить PowerShell.");

                    const int timeoutMs = 10000;

                    var totalTimer = Stopwatch.StartNew();
                    Task<string> standardOutputTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> standardErrorTask = process.StandardError.ReadToEndAsync();

                    // The ten seconds is one budget for the process and its streams together.
                    // Example: if the process exits after 7 s, the stream tasks get at most the
                    // remaining 3 s to finish.
                    bool exitedWithinTimeout = process.WaitForExit(timeoutMs);

                    if (exitedWithinTimeout)
                    {
                        int remainingMs = (int)Math.Max(0, timeoutMs - totalTimer.ElapsedMilliseconds);
                        exitedWithinTimeout = Task.WaitAll(new[] { standardOutputTask, standardErrorTask }, remainingMs);
                    }

                    if (!exitedWithinTimeout)
                    {
                        try
                        {
                            if (!process.HasExited) process.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                        }

                        throw new TimeoutException("Выполнение PowerShell превысило тайм-аут 10 секунд.");
                    }

                    string standardOutput = standardOutputTask.GetAwaiter().GetResult();
                    error = standardErrorTask.GetAwaiter().GetResult();

                    // A non-zero exit with nothing on stderr still reports an error message
                    // containing the exit code.
                    if (process.ExitCode != 0 && string.IsNullOrWhiteSpace(error))
                    {
                        error = "PowerShell завершился с кодом " + process.ExitCode + ".";
                    }

                    return standardOutput;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return "";
            }
            finally
            {
                if (tempScriptPath != null)
                {
                    try
                    {
                        File.Delete(tempScriptPath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

		/// <summary>
		/// Normalises selector text into selector XML and sets isConvert when it produced a new
		/// value. Text that already starts with "&lt;selec" (any case) is returned unchanged and
		/// isConvert stays false. On an exception the value is returned in whatever state it had
		/// reached.
		/// </summary>
		internal static string ConvertSelector(string value, out bool isConvert)
		{
			isConvert = false;
            try
            {
                if (value.ToLower().StartsWith("<selec")) return value;
                value = value.Trim(new char[] { '\"' });
                // A "<uipath>…</uipath>" wrapper is stripped and its inner text is converted. If
                // the closing tag or the converted selector is missing, the quote-trimmed value is
                // returned with isConvert false.
                if (value.StartsWith("<uipath>"))
                {
                    var tagStart = value.IndexOf("<uipath>");
                    if (tagStart >= 0)
                    {
                        tagStart += "<uipath>".Length;
                        var endTag = value.IndexOf("</uipath>", tagStart);
                        if (endTag > 0)
                        {
                            string selectorStr = value.Substring(tagStart, endTag - tagStart);
                            ClassSelectorConverter selectorConverter = new ClassSelectorConverter();
                            ToolboxDesigner.Core.Selector selector = selectorConverter.Convert(selectorStr);
                            if (selector != null)
                            {
                                value = selector.ToString();
                                isConvert= true;
                            }
                        }
                    }
                }
				else if (value.StartsWith("<") && value.Contains("/>"))
				{
                    ClassSelectorConverter selectorConverter = new ClassSelectorConverter();
                    ToolboxDesigner.Core.Selector selector = selectorConverter.Convert(value);
                    if (selector != null)
                    {
                        value = selector.ToString();
                        isConvert = true;
                    }
                }
                else if (value.Trim().Length > 0)
                {
                    value = value.Replace("\"", "'");
                    value = "<Selector><Process Name=\"chrome\" /><CSSElement CSS=\"" + value + "\" /></Selector>";
                    isConvert = true;
                }
                return value;
			}
			catch
			{
				return value;
            }
        }
        /// <summary>
        /// Returns a plain-text preview of a workbook: for each visible sheet its name and at most
        /// four rows, with cells separated by tabs, and a blank line between sheets. Errors return
        /// text starting with "ERROR: ".
        /// </summary>
        internal static string GetXlsxData(string currentPath)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // FileShare.ReadWrite lets the file be read while another program, such as Excel,
                // still has it open.
                using (var stream = new FileStream(currentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
                    {
                        var conf = new ExcelDataReader.ExcelDataSetConfiguration()
                        {
                            ConfigureDataTable = _ =>
                                new ExcelDataReader.ExcelDataTableConfiguration
                                { UseHeaderRow = false }
                        };
                        conf.UseColumnDataType = false;

                        DataSet dataSet = reader.AsDataSet(conf);
                        for (int i = 0; i < dataSet.Tables.Count; i++)
                        {
                            DataTable dt = dataSet.Tables[i];
                            // Sheets whose visibility state contains "hidden" are skipped; this
                            // also covers a "veryhidden" state.
                            string visibleState = $"{dt.ExtendedProperties["visiblestate"]}";
                            if (visibleState.Contains("hidden"))
                            {
                                continue;
                            }

                            sb.AppendLine("Sheet name: " + dt.TableName);
                            StringBuilder sbRows = new StringBuilder();
                            int rowsCount = dt.Rows.Count;
                            // Counts of five or more are capped at four; smaller counts are kept
                            // as they are, so a three-row sheet shows three rows.
                            if (rowsCount >= 5) rowsCount = 4;
                            for (int j = 0; j < rowsCount; j++)
                            {
                                StringBuilder sbCells = new StringBuilder();
                                foreach (var cell in dt.Rows[j].ItemArray)
                                {
                                    if (sbCells.Length > 0) sbCells.Append("\t");
                                    sbCells.Append($"{cell}");

                                }
                                // Rows with no cells at all are skipped; a row of empty cells
                                // still yields its tab separators.
                                if (sbCells.Length > 0)
                                {
                                    sbRows.AppendLine(sbCells.ToString());
                                }
                            }
                            if (sbRows.Length> 0)
                            {
                                sb.AppendLine("Sheet rows (max 3):");
                                sb.AppendLine($"{sbRows}");
                            }
                            else
                            {
                                sb.AppendLine("Sheet rows: empty");
                            }
                            sb.AppendLine("");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns the document text from Word.GetText, or "ERROR: " plus the message when the call
        /// reports an error or throws.
        /// </summary>
        internal static string GetDocxData(string currentPath)
        {
            try
            {
                PSResult psresult = Word.GetText(currentPath);
                if (psresult.IsError)
                {
                    return "ERROR: " + psresult.ErrorMessage;
                }
                return $"{psresult.RawResult}";
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Empty string-typed table whose columns follow chat message fields: role, content, tool
        /// call id and name, plus a message id.
        /// </summary>
        internal static DataTable CreateTableChats()
        {
            DataTable Result = new DataTable();
            Result.Columns.Add("role", typeof(string));
            Result.Columns.Add("content", typeof(string));
            Result.Columns.Add("tool_call_id", typeof(string));
            Result.Columns.Add("name", typeof(string));
            Result.Columns.Add("idmessage", typeof(string));
            return Result;
        }

        /// <summary>
        /// Empty string-typed table describing tools by name, description and parameters.
        /// </summary>
        public static DataTable CreateTableTools()
        {
            DataTable Result = new DataTable();
            Result.Columns.Add("name", typeof(string));
            Result.Columns.Add("description", typeof(string));
            Result.Columns.Add("parameters", typeof(string));
            return Result;
        }
    }
}
