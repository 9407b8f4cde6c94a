using Swordfish.NET.Collections;
using DiagramDesigner.Models;
using Unclassified.TxLib;

namespace DiagramDesigner.ViewModels
{
    /// <summary>
    /// Holds no members yet.
    /// </summary>
    internal class DiagramShapeViewModel
    {
    }
}
