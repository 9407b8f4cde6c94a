namespace DiagramDesigner
{
    /// <summary>
    /// The open selector windows of the old editing mode, by the id of the property each one edits.
    /// </summary>
    public class ControlOldSelectorWindow : ControlWindows<ToolboxDesigner.Windows.OldSelectorWindow>
    {
    }
}
