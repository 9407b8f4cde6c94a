/*
 * Pairs a diagram's XML element with the property definitions that go with it.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DiagramDesigner.Models
{
    public class Template
    {        
        public XElement Diagram { get; set; }
        public IEnumerable<DiagramProperty> Properties { get; set; }
    }

}
