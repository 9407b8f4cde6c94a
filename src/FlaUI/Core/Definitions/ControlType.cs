/*
 * UI element kinds numbered 0 to 40 with no gaps, 41 in all. Inserting or reordering members would
 * renumber every member after that point, which matters wherever values are stored or compared as
 * integers.
 */
namespace FlaUI.Core.Definitions
{
  public enum ControlType
  {
    AppBar = 0,
    Button = 1,
    Calendar = 2,
    CheckBox = 3,
    ComboBox = 4,
    Custom = 5,
    DataGrid = 6,
    DataItem = 7,
    Document = 8,
    Edit = 9,
    Group = 10,
    Header = 11,
    HeaderItem = 12,
    Hyperlink = 13,
    Image = 14,
    List = 15,
    ListItem = 16,
    MenuBar = 17,
    Menu = 18,
    MenuItem = 19,
    Pane = 20,
    ProgressBar = 21,
    RadioButton = 22,
    ScrollBar = 23,
    SemanticZoom = 24,
    Separator = 25,
    Slider = 26,
    Spinner = 27,
    SplitButton = 28,
    StatusBar = 29,
    Tab = 30,
    TabItem = 31,
    Table = 32,
    Text = 33,
    Thumb = 34,
    TitleBar = 35,
    ToolBar = 36,
    ToolTip = 37,
    Tree = 38,
    TreeItem = 39,
    Window = 40,
  }
}
