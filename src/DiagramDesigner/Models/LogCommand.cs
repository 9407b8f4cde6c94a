using System;

namespace DiagramDesigner.Models
{
    /// <summary>
    /// A jump from a log line to a block: the diagram and the block that wrote the line. With
    /// IsSelected the block is selected and centred; otherwise only its diagram is brought up.
    /// </summary>
    public class LogCommand
    {
        public bool IsSelected { get; set; } = false;
        public Guid DiagramGuid { get; set; } = Guid.Empty;
        public Guid IDDesigner { get; set; } = Guid.Empty;
    }
}
