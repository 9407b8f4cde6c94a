/*
 * Models breakpoints for XML: each Breakpoint carries one block ID as text, and BreakpointList
 * wraps them so every entry is written as a breakpoint child element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Models
{
    // For Serialize Command.RobotAgent.Breakpoints 
    [XmlRoot(ElementName = "Breakpoint")]
    public class Breakpoint
    {
        public Breakpoint() { }

        /// <summary>
        /// Stores the Guid in its default hyphenated 36-character form.
        /// </summary>
        public Breakpoint(Guid blockID)
        {
            BlockID = blockID.ToString();
        }

        [XmlAttribute(AttributeName = "BlockID")]
        public string BlockID { get; set; }
    }


    [XmlRoot(ElementName = "breakpoints")]
    public class BreakpointList
    {
        public BreakpointList()
        {
            Breakpoints = new List<Breakpoint>();
        }

        public BreakpointList(IEnumerable<Breakpoint> breakpoints)
        {
            // A null source leaves Breakpoints null, so no breakpoint elements are written.
            if (breakpoints != null)
                Breakpoints = new List<Breakpoint>(breakpoints);
        }

        [XmlElement(ElementName = "breakpoint")]
        public List<Breakpoint> Breakpoints { get; set; }
    }    
}
