/*
 * Connector sides, with None as zero, and the two toolbox layouts.
 */
namespace ToolboxDesigner.Core
{
  public enum ConnectorOrientation
  {
    None = 0,
    Left = 1,
    Top = 2,
    Right = 3,
    Bottom = 4,
  }

  public enum ToolboxType
  {
    Grid = 0,
    List = 1,
  }
}
