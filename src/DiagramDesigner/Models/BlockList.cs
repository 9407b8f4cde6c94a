/*
 * XmlSerializer models. BlockList maps a blocks root whose block children appear directly, with no
 * wrapper element. PSInfo maps an info root with optional ID, InternalName and InternalValue
 * elements, plus repeated Var and PSResult elements collected into lists.
 */
using DiagramDesigner.Infrastructure;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DiagramDesigner.Models
{
    [XmlRoot(ElementName = "blocks")]
    public class BlockList
    {
        /// <summary>
        /// XmlElement on a list means each block is a direct child of blocks rather than nested
        /// inside a container element.
        /// </summary>
        [XmlElement("block")]
        public List<Block> Blocks { get; set; } = new List<Block>();
    }

    [XmlRoot("info")]
    public class PSInfo
    {
        [XmlElement("ID")]
        public string? ID { get; set; } = null;

        [XmlElement("InternalName")]
        public string? InternalName { get; set; } = null;

        [XmlElement("InternalValue")]
        public string? InternalValue { get; set; } = null;

        [XmlElement(ElementName = "Var")]
        public List<Var>? Var { get; set; } = null;

        [XmlElement(ElementName = "PSResult")]
        public List<BlockPSResult>? PSResult { get; set; }
    }
}
