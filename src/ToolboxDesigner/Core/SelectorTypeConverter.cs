namespace ToolboxDesigner.Core
{
    /// <summary>
    /// A selector is edited as its XML text.
    /// </summary>
    public class SelectorTypeConverter : DiagramDesigner.Infrastructure.StringTypeConverter<Selector>
    {
        protected override Selector FromString(string value) => new Selector(value);
    }
}
