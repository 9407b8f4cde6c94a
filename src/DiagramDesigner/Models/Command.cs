/*
 * Describes one command message as XML: a root Command element whose scalar settings are
 * attributes and whose selector, breakpoint list and run-from flag are child elements.
 * XmlSerializer writes nothing for null string attributes or null child elements, so only the
 * members a caller sets appear in the output.
 */
using System.Xml.Serialization;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Models
{
    // For Serialize Command.RobotAgent
    [XmlRoot(ElementName = "Command")]
    public class Command
    {
        [XmlAttribute(AttributeName = "CurrentRunMode")]
        public int CurrentRunMode { get; set; }

        [XmlAttribute(AttributeName = "CommandString")]
        public string CommandString { get; set; }

        [XmlAttribute(AttributeName = "BlockID")]
        public string BlockID { get; set; }

        [XmlAttribute(AttributeName = "CurrentBlockID")]
        public string CurrentBlockID { get; set; }

        [XmlAttribute(AttributeName = "BlockInternalName")]
        public string BlockInternalName { get; set; }

        [XmlAttribute(AttributeName = "BlockInternalType")]
        public string BlockInternalType { get; set; }

        [XmlAttribute(AttributeName = "PropertyName")]
        public string PropertyName { get; set; }

        [XmlAttribute(AttributeName = "DebugFromBlockID")]
        public string DebugFromBlockID { get; set; }

        [XmlAttribute(AttributeName = "NeedRebuild")]
        public string NeedRebuild { get; set; }

        [XmlAttribute(AttributeName = "Mode")]
        public string Mode { get; set; }

        [XmlElement(ElementName = "Selector")]
        public Selector Selector { get; set; }

        /// <summary>
        /// The element name matches BreakpointList's own root name, so the list has the same shape
        /// whether nested here or written alone.
        /// </summary>
        [XmlElement(ElementName = "breakpoints")]
        public BreakpointList Breakpoints { get; set; }

        [XmlElement(ElementName = "RunFromAutoDesigner")]
        public string RunFromAutoDesigner { get; set; }
    }
    
}
