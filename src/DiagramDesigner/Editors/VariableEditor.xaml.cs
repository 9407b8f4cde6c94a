/*
 * Variable-name editor whose combo box lists every variable from the main model as a "$"-prefixed
 * name. The list is filled at construction and refilled through ItemsDataUpdater each time the
 * base class shows the editor.
 */
using DiagramDesigner.Infrastructure;
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Editors
{
    /// <summary>
    /// Interaction logic for VariableEditor.xaml
    /// </summary>
    public partial class VariableEditor : EditorBase<string>
    {
        public VariableEditor()
        {
            InitializeComponent();
            FillItemsData();
            // Passing the method to the base hook keeps the list current with variables added
            // after construction.
            ItemsDataUpdater = new System.Action(FillItemsData);

            EditableControl = InputControl;
            TextBlockElement = TextBlock;

            // Kontext muss sich selber abfragen, sonst geht die Auflistung nicht
            DataContext = this;

            BindingValueProperty = ComboBox.TextProperty;
        }

        /// <summary>
        /// The user's current text is saved before the list is rebuilt and restored afterwards.
        /// Names get the same "$" prefix that AddDollarTextConverter adds. Any exception is
        /// swallowed and can leave the list only partly filled.
        /// </summary>
        private void FillItemsData()
        {
            try
            {
                string text = InputControl.Text;
                ItemsData.Clear();
                VariableItemCollection list = App.MainModel.GetAllVariables(true);
                foreach (VariableItem item in list)
                {
                    ItemsData.Add("$" + item);
                }
                InputControl.Text = text;
            } catch
            {
                /* ignore */
            }
        }
    }
}
