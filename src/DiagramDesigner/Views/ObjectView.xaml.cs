/*
 * On a double-click in the predefined list, formats the selected item as a string and passes it to
 * the ObjectViewModel's SetValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;



namespace DiagramDesigner.Views
{
    public partial class ObjectView : UserControl
    {
        DiagramDesigner.ViewModels.ObjectViewModel ThisModel = null;
        public ObjectView()
        {
            InitializeComponent();
        }

        private void list_predefine_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A null selection formats as an empty string. If no view model is the
                // DataContext, the call throws and the catch swallows it.
                string GetString = string.Format("{0}", list_predefine.SelectedItem);

                if (ThisModel == null) ThisModel = (this.DataContext as DiagramDesigner.ViewModels.ObjectViewModel);
                ThisModel.SetValue(GetString);

            }
            catch
            {
            }
        }
    }
}
