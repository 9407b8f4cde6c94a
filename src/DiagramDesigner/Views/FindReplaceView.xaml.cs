/*
 * Code-behind for a find/replace panel. On load, the view model's InitialShow picks the find or
 * the replace tab, focuses that tab's search combo and selects its text. The hosting window and
 * view model are cached on first load and reused by the other handlers. An unchecked search-area
 * checkbox is checked again when all six area flags in the model are false, so one area always
 * stays on. Closing shuts the hosting window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace DiagramDesigner.Views
{
    public partial class FindReplaceView : UserControl
    {
        Window ParentWindow = null;
        DiagramDesigner.ViewModels.FindReplaceViewModel ThisModel = null;
        public FindReplaceView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ParentWindow == null) ParentWindow = Window.GetWindow(this);
            if (ThisModel == null) ThisModel = this.DataContext as DiagramDesigner.ViewModels.FindReplaceViewModel;
            // Without a FindReplaceViewModel as DataContext, no tab is chosen and nothing is
            // focused.
            if (ThisModel == null) return;


            if (ThisModel.InitialShow == DiagramDesigner.ViewModels.FindReplaceViewModel.InitialShowEnum.Find)
            {
                maintab.SelectedIndex = 0;
                this.comboFind1.Focus();
                // The combo's inner editable TextBox is found by its template part name, so the
                // whole search text can be selected for overtyping.
                var TheTextBox = comboFind1.FindChild<TextBox>("PART_EditableTextBox");
                if (TheTextBox != null) TheTextBox.SelectAll();
            }
            else if (ThisModel.InitialShow == DiagramDesigner.ViewModels.FindReplaceViewModel.InitialShowEnum.Replace)
            {
                maintab.SelectedIndex = 1;
                this.comboFind2.Focus();
                var TheTextBox = comboFind2.FindChild<TextBox>("PART_EditableTextBox");
                if (TheTextBox != null) TheTextBox.SelectAll();
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var ThisCheckBox = sender as CheckBox;
            if (ThisCheckBox == null) return;
            if (ThisModel == null) return;

            if (!ThisModel.FindAreaBlockName && !ThisModel.FindAreaVariable && !ThisModel.FindAreaBlockProperty && 
                !ThisModel.FindAreaValueDefault && !ThisModel.FindAreaSelector && !ThisModel.FindAreaDisplayName)
                ThisCheckBox.IsChecked = true;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow != null) ParentWindow.Close();
        }
    }
}
