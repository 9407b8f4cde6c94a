/*
 * Declares an internal view-model class with no members, state or behavior.
 */
using DiagramDesigner.Models;

namespace DiagramDesigner.ViewModels
{
    internal class DiagramShapeViewModel
    {
    }
}
