namespace DiagramDesigner.Fusion
{
    /// <summary>
    /// An assembly of the list that App.ListAssemblies holds.
    /// </summary>
    public class AssemblyItem
    {
    }
}
