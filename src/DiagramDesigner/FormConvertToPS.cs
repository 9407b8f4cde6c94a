namespace DiagramDesigner
{
    /// <summary>
    /// Takes an expression written in another language, which the expression editor then converts
    /// to PowerShell.
    /// </summary>
    public class FormConvertToPS : FormInputText
    {
        public FormConvertToPS() : base("Convert to PowerShell", "Expression to convert (C#, VB or Blue Prism):")
        {
        }

        public string ExpressionText => InputText;
    }
}
