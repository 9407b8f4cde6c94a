/*
 * Converts a selector string made of a sequence of XML-like tags into a Selector built from
 * process, UI-element and CSS blocks. Convert pulls one tag fragment at a time from the text and
 * strips any matching: marker into the matching fields. It rewrites known attribute names,
 * deserializes the tag into one of the SelectorConverterUiPath element classes, and then
 * dispatches on the resulting type to the Add_Block and Set_Block methods. Those methods fill one
 * shared BlockSelector, and the nav and matching fields carry state from one fragment to the next.
 * The instance state is reset by Clear at the start of every Convert call.
 */
using DiagramDesigner.Infrastructure;
using FlaUI.Core.Definitions;
using ToolboxDesigner.Core;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Linq;
using System.IO;
using static DiagramDesigner.SelectorConverterUiPath;

namespace DiagramDesigner
{
    /// <summary>
    /// Holds per-conversion state in instance fields, so each Convert call rebuilds the Selector
    /// from scratch and returns its converted form.
    /// </summary>
    class ClassSelectorConverter
    {
        /// <summary>
        /// Resets all per-conversion state; Convert calls it first so blocks from a previous
        /// selector never leak into the next result.
        /// </summary>
        void Clear()
        {
            Selector = new BlockSelector();
            nav_ParentIndent = "";
            matching_Type = "";
            matching_Name = "";
        }

        /// <summary>
        /// Accumulates the process block and every element block added while the fragments are
        /// walked in order.
        /// </summary>
        BlockSelector Selector = new BlockSelector();
        /// <summary>
        /// Pending parent level from a nav tag; the next element block that is added takes it and
        /// clears it, so it applies to exactly one following block.
        /// </summary>
        string nav_ParentIndent = "";
        /// <summary>
        /// Text placed before one attribute value, such as "regex:", taken from a matching: marker
        /// in the current fragment.
        /// </summary>
        string matching_Type = "";
        string matching_Name = "";
        /// <summary>
        /// Literal substrings replaced in each fragment before XML parsing.
        /// </summary>
        Dictionary<string, string> StringReplaces = new Dictionary<string, string>();

        public ClassSelectorConverter()
        {
            // An attribute name with a colon is read as a namespace prefix, and XElement.Parse
            // rejects an undeclared prefix, so the colon is removed first.
            StringReplaces.Add("omit:htmlwindowname", "omithtmlwindowname");
        }

        /// <summary>
        /// Returns null instead of throwing when anything outside the per-fragment handling fails,
        /// for example when selectorText is null and Trim throws.
        /// </summary>
        internal Selector Convert(string selectorText)
        {
            try
            {
                Clear();
                // Removes every leading and trailing double quote, so a quoted selector string is
                // parsed as bare tags.
                selectorText = selectorText.Trim('"');

                var outstringBuilder = new StringBuilder(selectorText);

                // Each pass handles the fragment that IsXML yields in xmlstr, and the loop ends
                // once IsXML reports no further fragment.
                while (outstringBuilder.IsXML(out var xmlstr))
                {
                    try
                    {
                        // The matching prefix is cleared for every fragment, so a matching: marker
                        // affects only the tag it appears in.
                        matching_Type = "";
                        matching_Name = "";
                        if (xmlstr.Contains("matching:"))
                        {
                            // Must run before XElement.Parse, because the marker is removed from
                            // xmlstr here and would otherwise stay in the tag text.
                            Set_Block_matching(ref xmlstr);
                        }

                        foreach (var itm in StringReplaces)
                        {
                            if (xmlstr.Contains(itm.Key))
                            {
                                xmlstr = xmlstr.Replace(itm.Key, itm.Value);
                            }
                        }

                        var xel = XElement.Parse(xmlstr);

                        object obj = SelectorConverterUiPath.FromXElement(xel);

                        // A wnd always ends here, because Add_BlockProcess(wnd) returns true; it
                        // has already added the window's own element block.
                        if (obj is SelectorConverterUiPath.wnd wnd)
                        {
                            if (Add_BlockProcess(wnd)) continue;
                            if (Add_BlockUIElement(wnd)) continue;
                        }

                        // An html tag only sets the process block and adds no element, so any
                        // pending nav level stays in place for the next element.
                        if (obj is SelectorConverterUiPath.html html)
                        {
                            if (Add_BlockProcess(html)) continue;
                        }

                        if (obj is SelectorConverterUiPath.ctrl ctrl)
                        {
                            if (Add_BlockUIElement(ctrl)) continue;
                        }

                        // btn and txt carry no role of their own, so a fixed role is set and
                        // GetControlType maps it to Button or Text.
                        if (obj is SelectorConverterUiPath.btn btn)
                        {
                            btn.role = "button";
                            if (Add_BlockUIElement(btn)) continue;
                        }

                        if (obj is SelectorConverterUiPath.txt txt)
                        {
                            txt.role = "label";
                            if (Add_BlockUIElement(txt)) continue;
                        }

                        if (obj is SelectorConverterUiPath.uia uia)
                        {
                            if(Add_BlockUIElement(uia)) continue;
                        }

                        if (obj is SelectorConverterUiPath.webctrl webctrl)
                        {
                            if (Add_BlockCSSElement(webctrl)) continue;
                        }
                        // The java overload is chosen by the static type, so java roles go to
                        // ClassName unmapped instead of through GetControlType.
                        if (obj is SelectorConverterUiPath.java java)
                        {
                            if (Add_BlockUIElement(java)) continue;
                        }

                        // Reached whenever no earlier branch continued, including a recognised tag
                        // whose builder found no usable attribute, for example a ctrl with only an
                        // unknown role.
                        if (obj is SelectorConverterUiPath.nav nav)
                        {
                            Set_Block_nav(nav);
                            continue;
                        }
                        else
                        {
                            // Inserts a visible placeholder label instead of dropping the
                            // fragment, so the selector keeps one step for each unusable tag.
                            SelectorConverterUiPath.uia errorElement = new SelectorConverterUiPath.uia();
                            errorElement.role = "label";
                            errorElement.aaname = "Error in the selector";
                            errorElement.name = "Error in the selector";
                            Add_BlockUIElement(errorElement);
                        }

                    }
                    catch
                    {

                    }

                }


                // A selector with no wnd or html tag still gets a process block, with Descendant
                // "10".
                if (Selector.Process == null)
                {
                    Selector.Process = new BlockProcess() { Descendant = "10" };
                }

                // Every converted selector is marked with bool.TrueString, which is "True".
                Selector.Process.UiPathMode = bool.TrueString;

                if (!string.IsNullOrEmpty(Selector.Process.Name))
                {
                    // The comparisons use a lowercased copy, so "JP2Launcher" matches as well,
                    // while the stored name keeps its case unless it is replaced.
                    string name = Selector.Process.Name.ToLower();
                    if (name == "jp2launcher")
                    {
                        Selector.Process.Name = "java*";
                    }
                    // Checked against the original lowered name, so it applies independently of
                    // the rename above.
                    if (name.StartsWith("1cv"))
                    {                    
                        Selector.Process.Descendant = "15";
                    }

                }


                return Selector.ToSelector();

            }
            catch (Exception ex)
            {
                // The full exception text is logged and the caller receives null rather than a
                // partial selector.
                App.cLog.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Takes the name=value pair that follows "matching:" and turns it into matching_Name and
        /// matching_Type, then cuts the marker out of xmlstr so the tag can be parsed. Any
        /// exception, such as a missing quote, is swallowed and leaves the fields and xmlstr as
        /// they were. The marker is handled only when it is found past index 0, which holds
        /// whenever it sits inside a tag.
        /// </summary>
        void Set_Block_matching(ref string xmlstr)
        {
            try
            {

                //matching:id='FormNavigationPanel'
                int p = xmlstr.IndexOf("matching:");
                if (p > 0)
                {
                    // Trace for "<ctrl matching:name='regex' name='a.*'/>": the text between
                    // "matching:" and "=" is "name", which becomes matching_Name2.
                    var p2 = xmlstr.IndexOf("=", p);
                    var p3 = p + "matching:".Length;
                    var matching_Name2 = xmlstr.Substring(p3, p2 - p3).ToLower();
                    // Skips the "=" and the opening quote, so this expects a single-quoted value
                    // written directly after the equals sign.
                    p2 += 2;

                    var p4 = xmlstr.IndexOf("'", p2);
                    // The quoted value, "regex" in the trace, is lowercased and later stored as
                    // "regex:".
                    var matching_Type2 = xmlstr.Substring(p2, p4 - p2).ToLower();
                    // An empty quoted value leaves the matching fields empty, but the marker is
                    // still removed below.
                    if (matching_Type2.Length > 0)
                    {
                        matching_Name = matching_Name2;
                        matching_Type = matching_Type2 + ":";
                    }
                    p4++;
                    // Removes everything from "matching:" through the closing quote, which leaves
                    // "<ctrl  name='a.*'/>"; Add_BlockUIElement then yields Name "regex:a.*".
                    xmlstr = xmlstr.Remove(p, p4 - p);
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Only a positive whole number is kept. For up='4' the pending parent level becomes "4",
        /// while "0", a negative number or a non-numeric value leaves any earlier pending level
        /// unchanged.
        /// </summary>
        void Set_Block_nav(SelectorConverterUiPath.nav ctrl)
        {
            //<nav up='4' />


            if (!string.IsNullOrEmpty(ctrl.up))
            {
                int Up = ctrl.up.ToInt();
                if (Up > 0)
                {
                    nav_ParentIndent = Up.ToString();
                }

            }
        }



        /// <summary>
        /// Builds a CSS block from a webctrl and adds it only if at least one attribute produced a
        /// value. When the webctrl has no usable attribute, it returns false and Convert falls
        /// through to the error placeholder.
        /// </summary>
        bool Add_BlockCSSElement(webctrl ctrl)
        {
            bool Result = false;
            BlockCSSElement blockCSS = new BlockCSSElement();

            if (!string.IsNullOrEmpty(ctrl.aaname))
            {
                blockCSS.Text = ctrl.aaname;
                if (matching_Name == "aaname") blockCSS.Text = matching_Type + blockCSS.Text;
                Result = true;
            }
            // idx is one-based in the input and stored zero-based; idx "3" gives Index "2", while
            // idx "1" gives 0 and is not stored, because only values above 0 are kept.
            if (!string.IsNullOrEmpty(ctrl.idx))
            {
                int Index = ctrl.idx.ToInt() - 1;

                if (Index > 0)
                {
                    blockCSS.Index = Index.ToString();
                    Result = true;
                }
            }
            // Table coordinates keep zero after the shift, so tableCol "1" is stored as "0".
            if (!string.IsNullOrEmpty(ctrl.tableCol))
            {
                int Index = ctrl.tableCol.ToInt() - 1;

                if (Index >= 0)
                {
                    blockCSS.TableCol = Index.ToString();
                    Result = true;
                }
            }
            if (!string.IsNullOrEmpty(ctrl.tableRow))
            {
                int Index = ctrl.tableRow.ToInt() - 1;

                if (Index >= 0)
                {
                    blockCSS.TableRow = Index.ToString();
                    Result = true;
                }
            }
            // The tag name comes first, because the attribute filters below are appended to
            // whatever CSS text already exists.
            if (!string.IsNullOrEmpty(ctrl.tag))
            {
                blockCSS.CSS = ctrl.tag;
                Result = true;
            }

            if (!string.IsNullOrEmpty(ctrl.id))
            {
                var value = ctrl.id;
                // For id "btn*", value becomes "btn" and the result is "[id^='btn']", matching ids
                // that start with btn.
                var compare = CheckCssSym(ref value);
                blockCSS.CSS = (blockCSS.CSS + "[id" + compare + "='" + value + "']").Trim();
                Result = true;
            }
            if (!string.IsNullOrEmpty(ctrl.name))
            {
                var value = ctrl.name;
                var compare = CheckCssSym(ref value);
                blockCSS.CSS = (blockCSS.CSS + "[name" + compare + "='" + value + "']").Trim();
                Result = true;
            }


            if (!string.IsNullOrEmpty(ctrl.type))
            {
                var value = ctrl.type;
                var compare = CheckCssSym(ref value);
                blockCSS.CSS = (blockCSS.CSS + "[type" + compare + "='" + value + "']").Trim();
                Result = true;
            }
            if (!string.IsNullOrEmpty(ctrl.src))
            {
                var value = ctrl.src;
                var compare = CheckCssSym(ref value);
                blockCSS.CSS = (blockCSS.CSS + "[src" + compare + "='" + value + "']").Trim();
                Result = true;
            }
            if (!string.IsNullOrEmpty(ctrl.parentid))
            {
                var value = ctrl.parentid;
                var compare = CheckCssSym(ref value);
                // The parent id is prepended and separated by a space, giving a descendant
                // selector; tag "input", id "x" and parentid "f" yield "[id='f'] input[id='x']".
                blockCSS.CSS = ("[id" + compare + "='" + value + "'] " + blockCSS.CSS).Trim();                
                Result = true;
            }

            // A raw css-selector is used only when no other attribute built CSS text; otherwise it
            // is ignored.
            if (!string.IsNullOrEmpty(ctrl.cssselector))
            {                
                var cssselector = ctrl.cssselector;
                if (string.IsNullOrEmpty(blockCSS.CSS))
                {
                    blockCSS.CSS = cssselector;
                    Result = true;
                }
            }

            // Takes the pending nav level even when no block is added below, so that level is then
            // lost.
            if (!string.IsNullOrEmpty(nav_ParentIndent))
            {
                blockCSS.ParentIndent = nav_ParentIndent;
                nav_ParentIndent = "";
            }




            if (Result)
            {
                Selector.AddCSSElement(blockCSS);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Turns a leading or trailing asterisk into a CSS attribute operator and strips the
        /// asterisks from value through the ref parameter. A trailing asterisk is tested first, so
        /// "*x*" becomes "*x" with "^". Without an asterisk, it returns "" for an exact match.
        /// </summary>
        string CheckCssSym(ref string value)
        {
            if (value.EndsWith("*"))
            {
                value = value.TrimEnd('*');
                return "^";
            }
            else if (value.StartsWith("*"))
            {
                value = value.TrimStart('*');
                return "$";
            }
            else return "";
        }

        /// <summary>
        /// Appends each non-empty field of block to the matching field of the existing block,
        /// separated by a space, and leaves empty fields untouched.
        /// </summary>
        void JoinBlocks(ref BlockCSSElement existsBlockCSSElement, BlockCSSElement block)
        {
            if (!string.IsNullOrEmpty(block.CSS))
            {
                existsBlockCSSElement.CSS = (existsBlockCSSElement.CSS + " " + block.CSS).Trim();
            }
            if (!string.IsNullOrEmpty(block.Text))
            {
                existsBlockCSSElement.Text = (existsBlockCSSElement.Text + " " + block.Text).Trim();
            }
            if (!string.IsNullOrEmpty(block.Index))
            {
                existsBlockCSSElement.Index = (existsBlockCSSElement.Index + " " + block.Index).Trim();
            }
            if (!string.IsNullOrEmpty(block.ParentIndent))
            {
                existsBlockCSSElement.ParentIndent = (existsBlockCSSElement.ParentIndent + " " + block.ParentIndent).Trim();
            }

        }


        /// <summary>
        /// Shared builder for ctrl, btn, txt, uia and the error placeholder. A block is added only
        /// when at least one attribute produced a value; otherwise the method returns false.
        /// </summary>
        bool Add_BlockUIElement(baselement ctrl)// uia
        {
            bool Result = false;
            BlockUIElement blockUIElement = new BlockUIElement();

            if (!string.IsNullOrEmpty(ctrl.name))
            {
                blockUIElement.Name = ctrl.name;
                if (matching_Name == "name") blockUIElement.Name = matching_Type + blockUIElement.Name;
                Result = true;
            }
            if (!string.IsNullOrEmpty(ctrl.role))
            {
                // An unrecognised role maps to "", which adds nothing and does not count as a
                // usable attribute.
                blockUIElement.ControlType = GetControlType(ctrl.role);
                if (!string.IsNullOrEmpty(blockUIElement.ControlType))
                {
                    if (matching_Name == "role") blockUIElement.ControlType = matching_Type + blockUIElement.ControlType;
                    Result = true;
                }
            }
            if (!string.IsNullOrEmpty(ctrl.automationid))
            {
                blockUIElement.Id = ctrl.automationid;
                if (matching_Name == "automationid") blockUIElement.Id = matching_Type + blockUIElement.Id;
                Result = true;
            }
            if (!string.IsNullOrEmpty(ctrl.aaname))
            {
                blockUIElement.Text = ctrl.aaname;
                if (matching_Name == "aaname") blockUIElement.Text = matching_Type + blockUIElement.Text;
                Result = true;
            }
            // Same one-based to zero-based shift as for CSS blocks: idx "1" is dropped, while idx
            // "2" is stored as "1".
            if (!string.IsNullOrEmpty(ctrl.idx))
            {
                int Index = ctrl.idx.ToInt() - 1;

                if (Index > 0)
                {
                    blockUIElement.Index = Index.ToString();
                    Result = true;
                }
            }
            if (!string.IsNullOrEmpty(ctrl.tableCol))
            {
                int Index = ctrl.tableCol.ToInt() - 1;

                if (Index >= 0)
                {
                    blockUIElement.TableCol = Index.ToString();
                    Result = true;
                }
            }
            if (!string.IsNullOrEmpty(ctrl.tableRow))
            {
                int Index = ctrl.tableRow.ToInt() - 1;

                if (Index >= 0)
                {
                    blockUIElement.TableRow = Index.ToString();
                    Result = true;
                }
            }

            // Takes the pending nav level even when no block is added below, so that level is then
            // lost.
            if (!string.IsNullOrEmpty(nav_ParentIndent))
            {
                blockUIElement.ParentIndent = nav_ParentIndent;
                nav_ParentIndent = "";
            }


            if (Result)
            {
                Selector.AddUIElement(blockUIElement);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Java elements use the raw role text as ClassName, and they support no automation id or
        /// table coordinates.
        /// </summary>
        bool Add_BlockUIElement(java java)
        {
            bool Result = false;
            BlockUIElement blockUIElement = new BlockUIElement();

            if (!string.IsNullOrEmpty(java.name))
            {
                blockUIElement.Name = java.name;
                if (matching_Name == "name") blockUIElement.Name = matching_Type + blockUIElement.Name;
                Result = true;
            }
            if (!string.IsNullOrEmpty(java.role))
            {
                blockUIElement.ClassName = java.role;
                if (matching_Name == "role") blockUIElement.ClassName = matching_Type + blockUIElement.ClassName;
                Result = true;
            }

            if (!string.IsNullOrEmpty(java.aaname))
            {
                blockUIElement.Text = java.aaname;
                if (matching_Name == "aaname") blockUIElement.Text = matching_Type + blockUIElement.Text;
                Result = true;
            }
            if (!string.IsNullOrEmpty(java.idx))
            {
                int Index = java.idx.ToInt() - 1;

                if (Index > 0)
                {
                    blockUIElement.Index = Index.ToString();
                    Result = true;
                }
            }

            if (!string.IsNullOrEmpty(nav_ParentIndent))
            {
                blockUIElement.ParentIndent = nav_ParentIndent;
                nav_ParentIndent = "";
            }


            if (Result)
            {
                Selector.AddUIElement(blockUIElement);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Maps window attributes onto a UI element: ctrlname and ctrlid both go to Id, cls goes to
        /// ClassName and title goes to Name.
        /// </summary>
        bool Add_BlockUIElement(wnd wnd)//окно
        {
            bool Result = false;
            BlockUIElement blockUIElement = new BlockUIElement();

            if (!string.IsNullOrEmpty(wnd.ctrlname))
            {
                blockUIElement.Id = wnd.ctrlname;
                if (matching_Name == "ctrlname") blockUIElement.Id = matching_Type + blockUIElement.Id;
                Result = true;
            }
            if (!string.IsNullOrEmpty(wnd.ctrlid))
            {
                // When both ctrlname and ctrlid are present, ctrlid overwrites the Id set just
                // above.
                blockUIElement.Id = wnd.ctrlid;
                if (matching_Name == "ctrlid") blockUIElement.Id = matching_Type + blockUIElement.Id;
                Result = true;
            }

            if (!string.IsNullOrEmpty(wnd.cls))
            {
                blockUIElement.ClassName = wnd.cls;
                if (matching_Name == "cls") blockUIElement.ClassName = matching_Type + blockUIElement.ClassName;
                Result = true;
            }
            if (!string.IsNullOrEmpty(wnd.title))
            {
                blockUIElement.Name = wnd.title;
                if (matching_Name == "title") blockUIElement.Name = matching_Type + blockUIElement.Name;
                Result = true;
            }

            if (!string.IsNullOrEmpty(wnd.idx))
            {
                int Index = wnd.idx.ToInt() - 1;

                if (Index > 0)
                {
                    blockUIElement.Index = Index.ToString();
                    Result = true;
                }
            }

            if (!string.IsNullOrEmpty(nav_ParentIndent))
            {
                blockUIElement.ParentIndent = nav_ParentIndent;
                nav_ParentIndent = "";
            }


            if (Result)
            {
                Selector.AddUIElement(blockUIElement);
                return true;
            }
            else
                return false;
        }


        /// <summary>
        /// Always returns true, so Convert stops handling a wnd after this call. Without an app
        /// attribute the existing process block is kept.
        /// </summary>
        bool Add_BlockProcess(wnd wnd)
        {
            if (!string.IsNullOrEmpty(wnd.app))
            {
                // Keeps only the file name without extension, so "C:\Apps\tool.exe" becomes
                // "tool"; this replaces any process set by an earlier tag.
                Selector.Process = new BlockProcess() { Name = Path.GetFileNameWithoutExtension(wnd.app), Descendant = "10" };
            }

            // The wnd's own attributes and any pending nav level become an element block here, and
            // the result of this call is ignored.
            Add_BlockUIElement(wnd);

            return true;

        }

        /// <summary>
        /// Always returns true and always replaces the process block.
        /// </summary>
        bool Add_BlockProcess(html html)
        {
            string processName = "iexplore";
            if (!string.IsNullOrEmpty(html.app))
            {
                processName = Path.GetFileNameWithoutExtension(html.app);
            }

            // No Descendant is set here, and because Process is no longer null afterwards, the
            // default in Convert is not applied.
            Selector.Process = new BlockProcess()
            {
                Name = processName
            };
            return true;
        }

        /// <summary>
        /// Maps a role name, without regard to case, onto a FlaUI ControlType name, and returns ""
        /// for any role not listed.
        /// </summary>
        string GetControlType(string role)
        {
            role = role.ToLower();

            if (role == "tool bar")
                return ControlType.ToolBar.ToString();
            else if (role == "grouping")
                return ControlType.Group.ToString();
            else if (role == "list item")
                return ControlType.ListItem.ToString();
            else if (role == "outline")
                return ControlType.Tree.ToString();
            else if (role == "outline item")
                return ControlType.TreeItem.ToString();
            else if (role == "push button")
                return ControlType.Button.ToString();
            else if (role == "button")
                return ControlType.Button.ToString();
            else if (role == "table")
                return ControlType.Table.ToString();
            else if (role == "text")
                return ControlType.Edit.ToString();
            else if (role == "label")
                return ControlType.Text.ToString();
            else if (role == "row")
                return ControlType.Custom.ToString();
            else if (role == "cell")
                return ControlType.DataItem.ToString();
            // The remaining comparisons cover non-English role names and map them onto control
            // types in the same way.
            if (role == "поле со списком")
                return ControlType.ComboBox.ToString();
            if (role == "вкладка")
                return ControlType.Tab.ToString();
            else if (role == "таблицу")
                return ControlType.Table.ToString();
            if (role == "таблица")
                return ControlType.Table.ToString();
            else if (role == "вкладка")
                return ControlType.Tab.ToString();
            else if (role == "поле")
                return ControlType.Edit.ToString();
            else if (role == "флажок")
                return ControlType.CheckBox.ToString();
            else if (role == "панель инструментов")
                return ControlType.ToolBar.ToString();
            else if (role == "кнопка")
                return ControlType.Button.ToString();
            else if (role == "ссылка")
                return ControlType.Hyperlink.ToString();
            else if (role == "текстовый")
                return ControlType.Text.ToString();



            else return "";
        }
    }



    /// <summary>
    /// Defines the element classes that selector tags deserialize into, together with a lookup from
    /// tag name to class. Absent attributes stay null, so the builders can test each one with
    /// IsNullOrEmpty.
    /// </summary>
    public class SelectorConverterUiPath
    {
        /// <summary>
        /// Tags are matched against this list only; baselement is absent, so a &lt;baselement&gt;
        /// tag finds no type.
        /// </summary>
        private static System.Type[] knownTypes = new Type[] { typeof(html), typeof(wnd), typeof(ctrl), typeof(uia), typeof(webctrl), typeof(java), typeof(btn), typeof(txt), typeof(nav) };
        /// <summary>
        /// Static and shared by all callers, so it is read and written only under a lock; each type
        /// gets one serializer, which is built on first use.
        /// </summary>
        private static readonly Dictionary<Type, XmlSerializer> serializerCache = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Picks the known type whose XmlRoot element name equals the local name of the element. If
        /// no type matches, typeToDeserialize is null and the serializer lookup throws,
        /// which the caller catches.
        /// </summary>
        internal static object FromXElement(XElement xElement)
        {
            var serializer = new XmlSerializer(typeof(object));
            var typeToDeserialize = knownTypes.FirstOrDefault(t => t.GetCustomAttributes(typeof(XmlRootAttribute), true).OfType<XmlRootAttribute>().Any(a => a.ElementName == xElement.Name.LocalName));
            XmlSerializer xmlSerializer;
            lock (serializerCache)
            {
                if (!serializerCache.TryGetValue(typeToDeserialize, out xmlSerializer))
                {
                    xmlSerializer = new XmlSerializer(typeToDeserialize, knownTypes);
                    serializerCache[typeToDeserialize] = xmlSerializer;
                }
            }
            // The element is deserialized as a reader over its own XML, and attributes with no
            // mapped property, such as omithtmlwindowname, are skipped by the serializer.
            return xmlSerializer.Deserialize(xElement.CreateReader());
        }


        [XmlRoot(ElementName = "html")]
        public class html
        {
            [XmlAttribute("app")]
            public string app { get; set; } = null;
            [XmlAttribute("title")]
            public string title { get; set; } = null;
        }

        [XmlRoot(ElementName = "wnd")]
        public class wnd
        {
            [XmlAttribute("app")]
            public string app { get; set; } = null;
            [XmlAttribute("ctrlname")]
            public string ctrlname { get; set; } = null;
            [XmlAttribute("cls")]
            public string cls { get; set; } = null;
            [XmlAttribute("title")]
            public string title { get; set; } = null;
            [XmlAttribute("idx")]
            public string idx { get; set; } = null;

            [XmlAttribute("ctrlid")]
            public string ctrlid { get; set; } = null;
        }

        /// <summary>
        /// Common attribute set for the ctrl, btn, txt and uia tags; the subclasses differ only in
        /// their root element name, which lets Convert tell them apart by type.
        /// </summary>
        [XmlRoot(ElementName = "baselement")]
        public class baselement// uia
        {
            [XmlAttribute("name")]
            public string name { get; set; } = null;
            [XmlAttribute("aaname")]
            public string aaname { get; set; } = null;
            [XmlAttribute("role")]
            public string role { get; set; } = null;
            [XmlAttribute("automationid")]
            public string automationid { get; set; } = null;
            [XmlAttribute("idx")]
            public string idx { get; set; } = null;
            [XmlAttribute("tableCol")]
            public string tableCol { get; set; } = null;
            [XmlAttribute("tableRow")]
            public string tableRow { get; set; } = null;
        }

        [XmlRoot(ElementName = "ctrl")]
        public class ctrl : baselement
        {

        }

        [XmlRoot(ElementName = "btn")]
        public class btn : baselement
        {

        }

        [XmlRoot(ElementName = "txt")]
        public class txt : baselement
        {

        }

        [XmlRoot(ElementName = "uia")]
        public class uia : baselement
        {

        }

        /// <summary>
        /// Attributes of a web element tag, which Add_BlockCSSElement turns into CSS text, an index
        /// and table coordinates.
        /// </summary>
        [XmlRoot(ElementName = "webctrl")]
        public class webctrl
        {
            [XmlAttribute("aaname")]
            public string aaname { get; set; } = null;
            [XmlAttribute("tag")]
            public string tag { get; set; } = null;
            [XmlAttribute("idx")]
            public string idx { get; set; } = null;
            [XmlAttribute("id")]
            public string id { get; set; } = null;
            [XmlAttribute("name")]
            public string name { get; set; } = null;

            [XmlAttribute("type")]
            public string type { get; set; } = null;

            [XmlAttribute("src")]
            public string src { get; set; } = null;

            [XmlAttribute("parentid")]
            public string parentid { get; set; } = null;


            [XmlAttribute("tableCol")]
            public string tableCol { get; set; } = null;
            [XmlAttribute("tableRow")]
            public string tableRow { get; set; } = null;
            /// <summary>
            /// The hyphenated attribute name cannot be a C# identifier, so it is bound to
            /// cssselector through the attribute mapping.
            /// </summary>
            [XmlAttribute("css-selector")]
            public string cssselector { get; set; } = null;
        }

        [XmlRoot(ElementName = "java")]
        public class java
        {
            [XmlAttribute("name")]
            public string name { get; set; } = null;
            [XmlAttribute("role")]
            public string role { get; set; } = null;
            [XmlAttribute("aaname")]
            public string aaname { get; set; } = null;
            [XmlAttribute("idx")]
            public string idx { get; set; } = null;

        }

        /// <summary>
        /// Carries only a parent level count, which Set_Block_nav stores for the next element
        /// block.
        /// </summary>
        [XmlRoot(ElementName = "nav")]
        public class nav
        {
            [XmlAttribute("up")]
            public string up { get; set; } = null;
        }


    }

}
