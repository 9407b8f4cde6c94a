/*
 * Maps a run-state snapshot onto XML. The State root holds the run mode, block IDs, selector check
 * result and a screenshot thumbnail as attributes, and holds log entries, variables and PS results
 * as repeated child elements. Var and BlockPSResult are flat records whose fields are all strings.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Models
{
    // State.xml

    [XmlRoot(ElementName = "State")]
    public class State
    {
        /// <summary>
        /// XmlElement on a list writes each item as a sibling Log element with no wrapper, and
        /// reading collects all of them back into this list.
        /// </summary>
        [XmlElement(ElementName = "Log")]
        public List<LogItem> Log { get; set; }

        [XmlAttribute(AttributeName = "CurrentRunMode")]
        public string CurrentRunMode { get; set; }

        [XmlAttribute(AttributeName = "CurrentBlockID")]
        public string CurrentBlockID { get; set; }

        [XmlAttribute(AttributeName = "NextBlockID")]
        public string NextBlockID { get; set; }

        [XmlElement(ElementName = "Var")]
        public List<Var> Var { get; set; }

        [XmlAttribute(AttributeName = "SelectorVerifyResult")]
        public string SelectorVerifyResult { get; set; }

        [XmlAttribute(AttributeName = "SelectorBlockID")]
        public string SelectorBlockID { get; set; }

        [XmlElement(ElementName = "PSResult")]
        public List<BlockPSResult> PSResult { get; set; }

        [XmlAttribute(AttributeName = "ImageScreenThumb")]
        public string ImageScreenThumb { get; set; }
    }

    [XmlRoot(ElementName = "Var")]
    public class Var
    {
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "IsType")]
        public string IsType { get; set; }

        [XmlAttribute(AttributeName = "Value")]
        public string Value { get; set; }
    }

    [XmlRoot(ElementName = "PSResult")]
    public class BlockPSResult
    {
        [XmlAttribute("IsType")]
        public string IsType { get; set; } = null;

        [XmlAttribute("Value")]
        public string Value { get; set; } = null;
    }

}
