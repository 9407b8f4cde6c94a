/*
 * XmlSerializer model of a block element. ID and InternalName map to child elements, and Selector
 * and Selector2 map to optional BlockSelector objects. Every other child element is captured
 * unparsed in Parameters through XmlAnyElement, so unknown parameters survive a read and write
 * round trip.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DiagramDesigner.Models
{
    [XmlRoot(ElementName = "block")]
    public class Block
    {
        [XmlElement(ElementName = "ID")]
        public string ID { get; set; }

        [XmlElement(ElementName = "InternalName")]
        public string InternalName { get; set; }

        [XmlElement("Selector")]
        public BlockSelector? blockSelector { get; set; } = null;

        [XmlElement("Selector2")]
        public BlockSelector? blockSelector2 { get; set; } = null;

        [XmlAnyElement]
        public List<XElement>? Parameters { get; set; } = new List<XElement>();
    }
}
