/*
 * Adds a TextBox extension that explicitly pushes the current Text value into the source of its
 * binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DiagramDesigner.Views
{
    public static class Extensions
    {
        public static void UpdateTextProperty(this TextBox tBox)
        {
            try
            {
                System.Windows.DependencyProperty prop = TextBox.TextProperty;

                BindingExpression binding = BindingOperations.GetBindingExpression(tBox, prop);
                // A TextBox with no binding on Text has nothing to push, and any exception from
                // the update is swallowed.
                if (binding != null)
                {
                    binding.UpdateSource();
                }
            }
            catch
            {

            }
        }
    }
}
