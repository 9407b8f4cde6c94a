/*
 * Declares kinds of DPI and a drag-and-drop contract with a check before each action, for both
 * dragged objects and dropped file path lists.
 */
using System.Collections.Specialized;

namespace DiagramDesigner
{
  public enum DpiType
  {
    Effective = 0,
    Angular = 1,
    Raw = 2,
  }

  public interface IDragDrop
  {
    bool CanDrag { get; }
    bool CanDrop(IDragDrop draggedObject);
    bool Drop(IDragDrop draggedObject);
    bool CanDropFiles(StringCollection draggedList);
    bool DropFiles(StringCollection draggedList);
  }
}
