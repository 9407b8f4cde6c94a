using System.Windows.Markup;

namespace DiagramDesigner.Serializer
{
    /// <summary>
    /// Objects as XAML text, the form the toolbox files keep their blocks in.
    /// </summary>
    public static class XamlSerializer
    {
        public static string SerializeContent(object content) => XamlWriter.Save(content);
    }
}
