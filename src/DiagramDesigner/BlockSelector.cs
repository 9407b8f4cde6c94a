/*
 * Holds a selector that locates a target through optional process, remote session, variable,
 * cursor and extra-data parts, plus ordered lists of UI-tree elements and CSS elements.
 * XmlSerializer maps each class to elements and attributes. Nullable flags travel as string
 * attributes through the underscore-suffixed twin properties. BlockSelector stores its element
 * lists as arrays, so each add or remove copies into a List and writes a new array back.
 * GetElements and SetElements let callers treat both lists as one sequence of the shared base
 * type. BlockCSSElement also has its own compact XML text form, written by Create and read back by
 * Parse or ParseBlocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;

namespace DiagramDesigner
{   //СЕЛЕКТОР
    /// <summary>
    /// Written with the element name Selector, and each non-null property becomes a child element.
    /// The two array properties carry XmlElement, so their entries appear as repeated UIElement or
    /// CSSElement elements with no wrapping element. Null properties are left out of the output and
    /// stay null when read back.
    /// </summary>
    [XmlRoot("Selector")]
    public class BlockSelector
    {
        [XmlElement("RemoteRDP")]
        public BlockRemoteRDP RemoteRDP { get; set; } = null;
        [XmlElement("Process")]
        public BlockProcess Process { get; set; } = null;
        [XmlElement("Variable")]
        public BlockVariable Variable { get; set; } = null;
        [XmlElement("Cursor")]
        public BlockCursor Cursor { get; set; } = null;
        [XmlElement("UIElement")]
        public BlockUIElement[] UIElement { get; set; } = null;
        [XmlElement("CSSElement")]
        public BlockCSSElement[] CSSElement { get; set; } = null;
        [XmlElement("Additional")]
        public BlockAdditional Additional { get; set; } = null;

        /// <summary>
        /// Returns null both when the array is unset and when it is empty; otherwise it returns the
        /// last appended entry.
        /// </summary>
        internal BlockUIElement GetLastUIElement()
        {
            var data = UIElement;
            if (data == null || data.Length == 0) return null;
            return data.Last();
        }
        internal BlockCSSElement GetLastCSSElement()
        {
            var data = CSSElement;
            if (data == null || data.Length == 0) return null;
            return data.Last();
        }
        /// <summary>
        /// CSSElement must be set, since AddRange rejects a null array. An index at or past the end
        /// removes nothing but still writes back a fresh copy. A negative index makes RemoveAt
        /// throw.
        /// </summary>
        internal void RemoveCSSElementAt(int index)
        {
            List<BlockCSSElement> list = new List<BlockCSSElement>();
            list.AddRange(CSSElement);
            if(index < list.Count) list.RemoveAt(index);
            CSSElement = list.ToArray();
        }

        /// <summary>
        /// A null array is first replaced by an empty one so the copy step has something to read.
        /// The new array replaces the old, so code still holding the previous array does not see
        /// the added element.
        /// </summary>
        internal void AddUIElement(BlockUIElement element)
        {
            if (UIElement == null)
            {
                UIElement = new BlockUIElement[0];
            }
            List<BlockUIElement> list = new List<BlockUIElement>();
            list.AddRange(UIElement);
            list.Add(element);
            UIElement = list.ToArray();
        }
        internal void AddCSSElement(BlockCSSElement element)
        {
            if (CSSElement == null)
            {
                CSSElement = new BlockCSSElement[0];
            }
            List<BlockCSSElement> list = new List<BlockCSSElement>();
            list.AddRange(CSSElement);
            list.Add(element);
            CSSElement = list.ToArray();
        }
        internal void AddCSSElement(BlockCSSElement[] listelements)
        {
            if (CSSElement == null)
            {
                CSSElement = new BlockCSSElement[0];
            }
            List<BlockCSSElement> list = new List<BlockCSSElement>();
            list.AddRange(CSSElement);
            list.AddRange(listelements);
            CSSElement = list.ToArray();
        }
        /// <summary>
        /// The column is named after the new array length: with two entries already present, the
        /// element becomes the third and gets ColumnName Column3. A null or empty ColumnAttribute
        /// becomes InnerText, and a non-empty one is kept. The element is changed after it is
        /// stored, which works because the array holds the same reference.
        /// </summary>
        internal void AddCSSElementWithColumn(BlockCSSElement csselement)
        {
            if (CSSElement == null)
            {
                CSSElement = new BlockCSSElement[0];
            }
            List<BlockCSSElement> list = new List<BlockCSSElement>();
            list.AddRange(CSSElement);
            list.Add(csselement);
            CSSElement = list.ToArray();

            csselement.ColumnName = $"Column{CSSElement.Length}";
            if (csselement.ColumnAttribute == null || csselement.ColumnAttribute.Length == 0) csselement.ColumnAttribute = "InnerText";
        }
        /// <summary>
        /// With no CSS elements this goes through AddCSSElementWithColumn, so the element becomes
        /// Column1 with the InnerText default. Otherwise it overwrites slot 0 in place without
        /// renaming or defaulting its column, and the later entries are kept.
        /// </summary>
        internal void SetMainCSSElement(BlockCSSElement csselement)
        {
            if (CSSElement == null || CSSElement.Length == 0) AddCSSElementWithColumn(csselement);
            else
            {
                CSSElement[0] = csselement;
            }
        }

        /// <summary>
        /// Builds a new array on each call, with all UI elements first and then all CSS elements,
        /// each in stored order. Changing the returned array does not change the selector.
        /// </summary>
        internal BlockBaseElement[] GetElements()
        {
            List<BlockBaseElement> elements = new List<BlockBaseElement>();
            if (UIElement != null) elements.AddRange(UIElement);
            if (CSSElement != null) elements.AddRange(CSSElement);
            return elements.ToArray();
        }
        /// <summary>
        /// Both lists are cleared before refilling, so the result holds only what is passed in, and
        /// a null argument leaves both null. Each item is routed by its runtime type and keeps its
        /// order within its own list. A plain BlockBaseElement matches neither cast and is dropped.
        /// </summary>
        internal void SetElements(BlockBaseElement[] elementsbase)
        {
            UIElement = null; CSSElement = null;
            if (elementsbase == null) return;
            foreach (var el in elementsbase)
            {
                BlockUIElement bel = el as BlockUIElement;
                if (bel != null) AddUIElement(bel);
                BlockCSSElement bel2 = el as BlockCSSElement;
                if (bel2 != null) AddCSSElement(bel2);
            }
        }

        /// <summary>
        /// Keeps only UI elements whose ControlType is exactly Window, with case counted. Because
        /// SetElements clears both lists, every CSS element is dropped too. If no entry is a
        /// Window, both lists end up null. When UIElement is already null, the early return leaves
        /// the CSS list untouched.
        /// </summary>
        internal void RemoveNoWindow()
        {
            if (UIElement == null) return;

            List<BlockBaseElement> elements = new List<BlockBaseElement>();
            foreach(var el in UIElement)
            {
                if(el.ControlType == "Window")
                {
                    elements.Add(el);
                }
            }


            UIElement = null;
            SetElements(elements.ToArray());
        }


        /// <summary>
        /// Gives internal callers one view over both lists, and XmlIgnore keeps it out of the XML.
        /// Each read returns a fresh array, and each write replaces both lists through SetElements.
        /// </summary>
        [XmlIgnore]
        internal BlockBaseElement[] Element
        {
            get
            {
                return GetElements();
            }
            set
            {
                SetElements(value);
            }
        }

    }

    [XmlRoot("Process")]
    public class BlockProcess
    {
        [XmlAttribute("Descendant")]
        public string Descendant { get; set; } = null;
        [XmlAttribute("UiPathMode")]
        public string UiPathMode { get; set; } = null;
        [XmlAttribute("Name")]
        public string Name { get; set; } = null;
        [XmlAttribute("FullPath")]
        public string FullPath { get; set; } = null;
        [XmlAttribute("Text")]
        public string Text { get; set; } = null;
        [XmlAttribute("Mode")]
        public string Mode { get; set; } = null;
        [XmlAttribute("CVData")]
        public string CVData { get; set; } = null;
    }
    [XmlRoot("Variable")]
    public class BlockVariable
    {
        [XmlAttribute("Value")]
        public string Value { get; set; } = null;
    }
    [XmlRoot("Cursor")]
    public class BlockCursor
    {
    }
    [XmlRoot("RemoteRDP")]
    public class BlockRemoteRDP
    {
        [XmlAttribute("Name")]
        public string Name { get; set; } = null;
    }
    public class BlockAdditional
    {
        [XmlAttribute("Snapshot")]
        public string Snapshot { get; set; } = null;
        [XmlAttribute("Alternate")]
        public string Alternate { get; set; } = null;
    }

    /// <summary>
    /// Holds the fields that UI and CSS elements share, all written as attributes. A nullable bool
    /// cannot be an XML attribute directly, so each one is hidden with XmlIgnore and exposed
    /// through a string twin.
    /// </summary>
    public class BlockBaseElement
    {
        [XmlAttribute("Index")]
        public string Index { get; set; } = null;
        [XmlIgnore]
        public bool? FirstRowAsColumn { get; set; } = null;
        /// <summary>
        /// Writes True or False, or null so that the attribute is omitted. Reading treats a missing
        /// or empty value as null and accepts true or false in any letter case. Any other text
        /// makes bool.Parse throw, which fails the whole deserialization. Enabled_ follows the same
        /// mapping.
        /// </summary>
        [XmlAttribute("FirstRowAsColumn")]
        public string FirstRowAsColumn_
        {
            get
            {
                return (FirstRowAsColumn.HasValue ? FirstRowAsColumn.ToString() : null);
            }
            set
            {
                FirstRowAsColumn = (string.IsNullOrEmpty(value) ? (bool?)null : bool.Parse(value));
            }
        }
        [XmlIgnore]
        public bool? Enabled { get; set; } = null;
        [XmlAttribute("Enabled")]
        public string Enabled_
        {
            get
            {
                return (Enabled.HasValue ? Enabled.ToString() : null);
            }
            set
            {
                Enabled = (string.IsNullOrEmpty(value) ? (bool?)null : bool.Parse(value));
            }
        }
        [XmlAttribute("Text")]
        public string Text { get; set; } = null;
        [XmlAttribute("ColumnName")]
        public string ColumnName { get; set; } = null;
        [XmlAttribute("ColumnAttribute")]
        public string ColumnAttribute { get; set; } = null;
        [XmlAttribute("ParentIndent")]
        public string ParentIndent { get; set; } = null;
        [XmlAttribute("TableCol")]
        public string TableCol { get; set; } = null;
        [XmlAttribute("TableRow")]
        public string TableRow { get; set; } = null;
        [XmlAttribute("PoorScore")]
        public string PoorScore { get; set; } = null;

        /// <summary>
        /// Exists only at runtime and is not written to the XML, so it reads back as false.
        /// </summary>
        [XmlIgnore]
        public bool IsBad { get; set; } = false;

    }
    [XmlRoot("UIElement")]
    public class BlockUIElement: BlockBaseElement
    {
        [XmlAttribute("Id")]
        public string Id { get; set; } = null;
        [XmlAttribute("Name")]
        public string Name { get; set; } = null;
        [XmlAttribute("ClassName")]
        public string ClassName { get; set; } = null;
        [XmlAttribute("ControlType")]
        public string ControlType { get; set; } = null;
        [XmlAttribute("States")]
        public string States { get; set; } = null;
        [XmlAttribute("HelpText")]
        public string HelpText { get; set; } = null;
        [XmlIgnore]
        public string InternalType { get; set; } = null;
    }
    /// <summary>
    /// Besides XmlSerializer, this class has its own text form. Create writes a cssselector
    /// fragment and Parse reads one back. Several fragments joined by ||| form a list that
    /// ParseBlocks splits.
    /// </summary>
    [XmlRoot("CSSElement")]
    public class BlockCSSElement : BlockBaseElement
    {
        [XmlAttribute("CSS")]
        public string CSS { get; set; } = null;
        [XmlAttribute("Attribute")]
        public string Attribute { get; set; } = null;
        [XmlAttribute("RawParentCSS")]
        public string RawParentCSS { get; set; } = null;
        public string[] AlternateSelectors = null;

        /// <summary>
        /// A null input yields an empty array. Empty pieces between separators are dropped, so
        /// a||||||b gives two pieces. A piece that fails Parse or throws is skipped without
        /// stopping the rest, so the result can hold fewer elements than there were pieces.
        /// </summary>
        public static BlockCSSElement[] ParseBlocks(string textselector)
        {
            List<BlockCSSElement> list = new List<BlockCSSElement>();
            if (textselector == null) return list.ToArray();
            string[] altselectors = textselector.Split(new string[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string value in altselectors)
            {
                try
                {
                    BlockCSSElement el = new BlockCSSElement();
                    if (el.Parse(value)) list.Add(el);
                }
                catch { }
            }
            return list.ToArray();

        }
        /// <summary>
        /// Returns false when the text is not well-formed XML; loading then fails before any field
        /// is set. Each known tag is looked up by exact, case-sensitive name anywhere under the
        /// root, and only its first match is read. Absent tags leave the property as it was. The
        /// root element's own name is not checked.
        /// </summary>
        internal bool Parse(string textselector)
        {
            try
            {
                // Because a declaration is prepended, input that carries its own declaration fails
                // to load and Parse returns false.
                textselector = "<?xml version = '1.0'?>" + textselector;
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(textselector);
                if (doc.DocumentElement.GetElementsByTagName("index").Count > 0) Index = doc.DocumentElement.GetElementsByTagName("index")[0].InnerText;
                if (doc.DocumentElement.GetElementsByTagName("css").Count > 0) CSS = doc.DocumentElement.GetElementsByTagName("css")[0].InnerText;
                if (doc.DocumentElement.GetElementsByTagName("text").Count > 0) Text = doc.DocumentElement.GetElementsByTagName("text")[0].InnerText;
                if (doc.DocumentElement.GetElementsByTagName("attribute").Count > 0) Attribute = doc.DocumentElement.GetElementsByTagName("attribute")[0].InnerText;
                if (doc.DocumentElement.GetElementsByTagName("parentindent").Count > 0) ParentIndent = doc.DocumentElement.GetElementsByTagName("parentindent")[0].InnerText;
                if (doc.DocumentElement.GetElementsByTagName("rawparentcss").Count > 0) RawParentCSS = doc.DocumentElement.GetElementsByTagName("rawparentcss")[0].InnerText;
                if (doc.DocumentElement.GetElementsByTagName("poorscore").Count > 0) PoorScore = doc.DocumentElement.GetElementsByTagName("poorscore")[0].InnerText;
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Values are XML-escaped before being appended, so Parse can read them back.
        /// </summary>
        internal string Create()
        {

            // Only the seven fields that Parse reads are written, and null ones are left out. An
            // empty string still produces an empty tag, which Parse reads back as an empty string,
            // so null and empty stay distinct across a round trip.
            StringBuilder sb = new StringBuilder();
            sb.Append("<cssselector>");
            if (Index != null) sb.Append("<index>" + System.Security.SecurityElement.Escape(Index) + "</index>");
            if (CSS != null) sb.Append("<css>" + System.Security.SecurityElement.Escape(CSS) + "</css>");
            if (Attribute != null) sb.Append("<attribute>" + System.Security.SecurityElement.Escape(Attribute) + "</attribute>");
            if (Text != null) sb.Append("<text>" + System.Security.SecurityElement.Escape(Text) + "</text>");
            if (ParentIndent != null) sb.Append("<parentindent>" + System.Security.SecurityElement.Escape(ParentIndent) + "</parentindent>");
            if (RawParentCSS != null) sb.Append("<rawparentcss>" + System.Security.SecurityElement.Escape(RawParentCSS) + "</rawparentcss>");
            if (PoorScore != null) sb.Append("<poorscore>" + System.Security.SecurityElement.Escape(PoorScore) + "</poorscore>");
            sb.Append("</cssselector>");
            return sb.ToString();
        }
        /// <summary>
        /// PoorScore, ParentIndent, TableCol, TableRow and IsBad are not listed here, so they keep
        /// their defaults in the copy. AlternateSelectors is assigned by reference, so both objects
        /// share one array.
        /// </summary>
        internal BlockCSSElement Copy()
        {
            return new BlockCSSElement()
            {
                ColumnAttribute = ColumnAttribute,
                ColumnName = ColumnName,
                FirstRowAsColumn = FirstRowAsColumn,
                CSS = CSS,
                Enabled = Enabled,
                Index = Index,
                Attribute = Attribute,
                Text = Text,
                RawParentCSS = RawParentCSS,
                AlternateSelectors = AlternateSelectors
            };
        }
    }
}
