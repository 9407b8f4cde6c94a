namespace DiagramDesigner
{
    /// <summary>
    /// Takes a selector copied from another tool, which the selector window then converts to its
    /// own rows.
    /// </summary>
    public class FormSelectorConverter : FormInputText
    {
        public FormSelectorConverter() : base("Selector converter", "Selector to convert:")
        {
        }

        public string SelectorText => InputText;
    }
}
