namespace DiagramDesigner
{
    /// <summary>
    /// The open expression windows, by the id of the property each one edits.
    /// </summary>
    public class ControlExpressionWindow : ControlWindows<ToolboxDesigner.Windows.ExpressionWindow>
    {
    }
}
