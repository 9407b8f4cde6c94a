/*
 * Kinds of difference a comparison reports; Equal is zero and the default.
 */
namespace DiagramDesigner.Infrastructure.Compare
{
  internal enum DiffKind
  {
    Equal = 0,
    Added = 1,
    Removed = 2,
    Changed = 3,
    Warning = 4,
  }
}
