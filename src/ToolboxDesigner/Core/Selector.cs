/*
 * Wraps a selector written as XML. The string given to the constructor is kept in Value and parsed
 * into Elements, and Elements is what gets serialized back for XML, ToString and Hash. ToDataTable
 * flattens those elements into a table with one row per element. Setting Value later does not
 * touch Elements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using DiagramDesigner;
using DiagramDesigner.Infrastructure;
using MVVM_Framework;

namespace ToolboxDesigner.Core
{
    [TypeConverter(typeof(SelectorTypeConverter))]
    public class Selector : BindableBase
    {
        private string _value = null;

        /// <summary>
        /// XmlIgnore keeps XmlSerializer from writing this member, so only the element content is
        /// serialized.
        /// </summary>
        [XmlIgnore] 
        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// Recomputed from the serialized text on every read, so it follows any change to Elements.
        /// </summary>
        [XmlIgnore]
        public string Hash => CalculateHash();
        

        /// <summary>
        /// XmlAnyElement gathers child elements that no other member claims, whatever their name.
        /// </summary>
        [XmlAnyElement]
        public List<XElement> Elements { get; set; } = new List<XElement>();

        public XElement XML => this.ToXElement();

        public Selector()
        {
        }

        /// <summary>
        /// A null value, or one that is not XML, throws during parsing. That exception is
        /// swallowed, Elements stays empty, and Value still holds the original string.
        /// </summary>
        public Selector(string value)
        {
            Value = value;
            
            Selector selector = null;
            try
            {
                selector = XElement.Parse(value).FromXElement<Selector>();
            }
            catch
            {
            }

            if (selector == null)
                selector = new Selector();

            Elements = selector.Elements;
        }

        /// <summary>
        /// The copy is rebuilt by parsing the compact XML text, so its Value is that text.
        /// </summary>
        public Selector Copy()
        {
            return new Selector(ToString());
        }

        /// <summary>
        /// Example: &lt;Variable Name='a'/&gt; plus &lt;Cursor X='1'/&gt; gives the columns Type,
        /// Name and X. Value is then added because a Variable is present.
        /// </summary>
        public DataTable ToDataTable()
        {
            var isVariable = Elements.Where(e => e.Name.LocalName == "Variable").Any();
            var isCursor = Elements.Where(e => e.Name.LocalName == "Cursor").Any();
            var isUIElement = Elements.Where(e => e.Name.LocalName == "UIElement").Any();
            var isCSSElement = Elements.Where(e => e.Name.LocalName == "CSSElement").Any();

            // An attribute named Type gets no column of its own. In each row it is also skipped,
            // because the Type key is already set to the element name.
            var colnames = Elements
                .SelectMany(element => element.Attributes(), (element, attributes) => attributes.Name.LocalName)
                .Where(name => name != "Type").Distinct().ToList();
            var rows = new List<Dictionary<string, string>>();
            foreach (var xml in Elements)
            {
                var row = new Dictionary<string, string>();
                var type = xml.Name.LocalName;
                row.Add("Type", type);
                var atts = xml.Attributes();
                foreach (var att in atts)
                {
                    var value = att.Value;
                    // Attributes in different namespaces can share a local name. Only the first
                    // one is kept, so Add never meets a duplicate key.
                    if (!row.ContainsKey(att.Name.LocalName))
                        row.Add(att.Name.LocalName, value);
                }

                rows.Add(row);
            }

            var dt = new DataTable();
            dt.Columns.Add("Type");
            dt.Columns.AddRange(colnames.Select(s => new DataColumn(s)).ToArray());

            // When a Variable is present, only Value is ensured. Otherwise Index and Text are
            // added unless a Cursor is present with no UIElement or CSSElement. So Cursor elements
            // alone get neither, while Cursor plus UIElement gets both.
            if (isVariable)
            {
                if (!colnames.Contains("Value"))
                    dt.Columns.Add(new DataColumn("Value"));
            } else if (!isCursor || isUIElement || isCSSElement)
            {
                if (!colnames.Contains("Index"))
                    dt.Columns.Add(new DataColumn("Index"));
                if (!colnames.Contains("Text"))
                    dt.Columns.Add(new DataColumn("Text"));
            }
            foreach (var row in rows)
            {
                var r = dt.NewRow();
                foreach (var item in row)
                {
                    // Every key already has a column, because keys are Type or attribute names
                    // that are in colnames. An empty Elements gives the columns Type, Index and
                    // Text with no rows.
                    r.SetField(item.Key, item.Value);
                }

                dt.Rows.Add(r);
            }

            return dt;
        }

        public override string ToString()
        {
            // DisableFormatting yields single-line text, so Hash depends on the content and not on
            // indentation.
            return XML.ToString(SaveOptions.DisableFormatting);
        }

        private string CalculateHash()
        {
            string text = ToString();
            return ClassSystem.ToHash(text);
        }
    }
}
