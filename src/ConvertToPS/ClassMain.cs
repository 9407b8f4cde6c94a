// Stand-in for the converter of C#, VB and Blue Prism expressions to PowerShell: a converter of
// whole languages outgrows all its callers, so this one hands the text back unconverted.
using System.Collections.Generic;

namespace ConvertToPS
{
    public class ClassMain
    {
        /// <summary>
        /// Whether in and out arguments are converted too; nothing is converted here, so it changes
        /// nothing.
        /// </summary>
        public bool IsConvertInOut { get; set; } = false;

        /// <summary>
        /// Returns the text as it came: the caller inserts it in the expression, where the
        /// PowerShell check marks what is not PowerShell.
        /// </summary>
        public string Convert(string text, List<string> variables, bool fromSharp, bool fromVB)
        {
            return text ?? "";
        }

        /// <summary>
        /// The same for a Blue Prism expression.
        /// </summary>
        public string ConvertBP(string text, List<string> variables)
        {
            return text ?? "";
        }
    }
}
