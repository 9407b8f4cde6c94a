/*
 * Result holder for a block lookup, pairing the searched ID with the project file and designer
 * item it was found in. The references stay null until a search fills them.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.ViewModels;

namespace DiagramDesigner.Models
{
    internal class FindBlockItem
    {
        public string ID = "";
        public ProjectFileItem outDiagram = null;
        public DesignerItem outBlock = null;
    }
}
