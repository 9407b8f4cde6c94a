/*
 * Checks the PowerShell text in a flowchart box's properties and reports to the main model which
 * properties fail. Verify walks the item's properties and, for each one of type expression or
 * variable, runs the parser check first and the strict-text check only when parsing passes. The
 * names of failing properties are joined with commas and passed to App.MainModel.PSVerifiedEnd on
 * the WPF dispatcher thread. When nothing fails, it passes true and an empty list instead.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using MainHelpers;
using System.Linq;
using System.Management.Automation;
using System.Windows;

namespace DiagramDesigner
{
    /// <summary>
    /// Verificação de expressões em PowerShell das caixinhas usadas no fluxograma
    /// </summary>
    public class ClassPSVerified
    {
        /// <summary>
        /// Created on first use in Verify and kept for later calls; VerifyPSParser depends on it
        /// being set before it runs.
        /// </summary>
        private ClassRefactoringExpression cRefactoringExpression = null;

        internal void Verify(DesignerItem designerItem)
        {
            try
            {
                if (cRefactoringExpression == null) cRefactoringExpression = new ClassRefactoringExpression();
                if (!(designerItem.Content is ToolboxDesigner.Core.ToolboxItemSettings content)) return;
                var ErrorPropertyNames = new System.Collections.Generic.List<string>();
                foreach (var prop in content.Properties)
                {
                    // The type comparison ignores case, and a null type counts as neither kind, so
                    // that property is skipped.
                    var type = (prop.Type ?? "").ToLower();
                    if (type == "expression" || type == "variable")
                    {
                        // The || short-circuits, so the strict check runs only when the parser
                        // accepted the value.
                        if (VerifyPSParser(prop) == false || VerifyStrictValidation(prop) == false)
                        {
                            ErrorPropertyNames.Add(prop.Name);
                        }
                    }
                }
                try
                {
                    if (ErrorPropertyNames.Count > 0)
                        Application.Current.Dispatcher.Invoke(new System.Action(() => App.MainModel.PSVerifiedEnd(false, designerItem.ID, string.Join(",", ErrorPropertyNames))));
                    else
                        Application.Current.Dispatcher.Invoke(new System.Action(() => App.MainModel.PSVerifiedEnd(true, designerItem.ID, "")));
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        private bool VerifyStrictValidation(ToolboxDesigner.Core.Property prop)
        {
            try
            {
                if (Settings.Instance.StrictValidationExpressions == false) return true;
                var value = prop.Value ?? "";
                if (value.IsEmpty()) return true;
                int count = 0;
                // A value is flagged invalid only when all four tests hold: no quotes, a letter as
                // first character, no parenthesis and no hyphen. For example, hello scores 4 and
                // fails, while $hello scores 3 because '$' is not a letter, and passes.
                if (value.Contains("\"") == false && value.Contains("'") == false) count++;
                if (char.IsLetter(value[0])) count++;
                if (value.Contains("(") == false) count++;
                if (value.Contains("-") == false) count++;
                if (count == 4) return false;
                return true;
            }
            catch
            {
            }
            return false;
        }

        private bool VerifyPSParser(ToolboxDesigner.Core.Property prop)
        {
            try
            {
                var value = cRefactoringExpression.Refactoring(prop.Value);
                var tokens = PSParser.Tokenize(value, out var errors);
                if (errors.Count == 0) return true;
            }
            catch
            {
            }
            return false;
        }
    }
}
