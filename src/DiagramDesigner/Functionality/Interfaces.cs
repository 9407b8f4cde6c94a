/*
 * Arrow end kinds, plus contracts for selectable items and for groupable items that point to a
 * parent by Guid.
 */
using System;

namespace DiagramDesigner.Functionality
{
  public enum ArrowSymbol
  {
    None = 0,
    Arrow = 1,
    Diamond = 2,
  }

  public interface IGroupable
  {
    Guid ID { get; }
    Guid ParentID { get; set; }
    bool IsGroup { get; set; }
  }

  public interface ISelectable
  {
    bool IsSelected { get; set; }
  }
}
