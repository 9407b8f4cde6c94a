/*
 * Hosts the docked property panel for the selected designer item and routes its edits into the
 * active designer tab. The constructor binds to App.MainModel and publishes this panel's property
 * grid through App.ItemPropertyGrid if none is set yet. Value changes, combo selections and
 * check-combo selections push an undo entry on the selected tab's content. Value changes and
 * closed drop-downs then call UpdateSelectedDesignerItem. Template text cells swap between a
 * TextBlock and an editing TextBox, copy and paste in text boxes add or strip a leading '$', and
 * arrow and page keys that no editor needs are handed to the log viewer.
 */
using DiagramDesigner.Models;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit.PropertyGrid;
using System;
using System.Windows;
using TabItem = DiagramDesigner.Models.TabItem;
namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Interaction logic for DockRightWindow
    /// </summary>
    public partial class DockRightWindow : DockingLibrary.DockableContent
    {
        object newValue;

        /// <summary>
        /// DockRightWindow
        /// </summary>
        public DockRightWindow()
        {
            InitializeComponent();

            DataContext = App.MainModel;
            // Only the first instance registers its grid; later instances leave the existing
            // reference alone.
            if (App.ItemPropertyGrid == null) App.ItemPropertyGrid = this.ItemPropertyGrid;
        }


        /// <summary>
        /// ItemPropertyGrid_PropertyValueChanged
        /// </summary>
        void ItemPropertyGrid_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            try
            {
                if (App.DesignersTabControl != null)
                {
                    // Values are compared by their formatted text, so a change whose old and new
                    // values format to the same string records no undo step and triggers no
                    // update.
                    if (string.Format("{0}", e.NewValue) != string.Format("{0}", e.OldValue))
                    {
                        TabItem currentTab = App.DesignersTabControl.SelectedContent as TabItem;
                        // The undo entry is pushed before UpdateSelectedDesignerItem runs.
                        currentTab.Content.PushToUndoList();

                        newValue = e.NewValue;

                        currentTab.Content.UpdateSelectedDesignerItem();

                        e.Handled = true;
                    }
                }
            }
            catch
            {

            }
        }

        private void ItemPropertyGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.PageUp && e.Key != Key.PageDown)
                return;

            // Only keys from elements inside the grid
            if (!(e.OriginalSource is FrameworkElement src))
                return;
            if (!ItemPropertyGrid.IsAncestorOf(src))
                return;

            // Numeric up/down and text editing controls own Up/Down natively
            bool isEditControl =
                src is ComboBox ||
                src.TemplatedParent is Xceed.Wpf.Toolkit.Primitives.InputBase ||
                (src is TextBox tb && tb.AcceptsReturn);
            if (isEditControl)
                return;

            // Let the log viewer navigate its selected entries
            e.Handled = App.MainModel.LogViewModel.ThisView?.ContinueNavigation(e.Key) ?? false;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (App.DesignersTabControl != null)
                {
                    // Requiring both lists to be non-empty records undo only when one value
                    // replaces another, not when a selection is first set or cleared.
                    if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0)
                    {
                        TabItem currentTab = App.DesignersTabControl.SelectedContent as TabItem;
                        currentTab.Content.PushToUndoList();
                    }
                }
            }
            catch
            {

            }
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            try
            {
                if (App.DesignersTabControl != null)
                {
                    TabItem currentTab = App.DesignersTabControl.SelectedContent as TabItem;
                    // The selection change has already pushed undo; here the designer item is
                    // refreshed once, when the drop-down closes.
                    currentTab.Content.UpdateSelectedDesignerItem();
                }
            }
            catch
            {

            }
        }

        private void TextTemplateTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var block = sender as TextBlock;
                var box = ClassSystem.FindChild<TextBox>(block.TemplatedParent, "TextTemplateTextBox");
                var button = ClassSystem.FindChild<Button>(block.TemplatedParent, "TextTemplateButton");
                // Enters edit mode: the block and the button are hidden and the text box takes
                // their place with its text selected.
                block.Visibility = Visibility.Hidden;
                box.Visibility = Visibility.Visible;
                button.Visibility = Visibility.Hidden;
                box.SelectAll();
                box.Focus();
            }
            catch
            {

            }
        }
        private void TextTemplateTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                var box = sender as TextBox;
                var block = ClassSystem.FindChild<TextBlock>(box.TemplatedParent, "TextTemplateTextBlock");
                var button = ClassSystem.FindChild<Button>(block.TemplatedParent, "TextTemplateButton");
                block.Visibility = Visibility.Visible;
                box.Visibility = Visibility.Hidden;
                button.Visibility = Visibility.Visible;
            }
            catch
            {

            }
        }
        private void TextTemplateTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.Return)
                TextTemplateTextBox_LostFocus(sender, null);
        }

        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var box = sender as TextBox;
                if (box == null) return;
                box.SelectAll();
                FocusManager.SetFocusedElement(this, box);
                // The handlers are attached on load so that copies and pastes in this box go
                // through OnTBCopy and OnTBPaste.
                DataObject.AddCopyingHandler(box, OnTBCopy);
                DataObject.AddPastingHandler(box, OnTBPaste);
            }
            catch
            { 
            }
        }

        private void OnTBCopy(object sender, DataObjectCopyingEventArgs e)
        {
            try
            {
                var box = e.Source as TextBox;
                if (box != null)
                {
                    // Copies the whole text, not just the selection, with exactly one leading '$':
                    // "abc" and "$$abc" both become "$abc". CancelCommand stops the normal copy
                    // from overwriting the clipboard.
                    var text = box.Text.TrimStart('$');
                    text = "$" + text;
                    Clipboard.SetText(text);
                    e.CancelCommand();
                }
            }
            catch
            {

            }
        }
        private void OnTBPaste(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                String text = (string)e.DataObject.GetData(e.FormatToApply);
                // Every leading '$' is removed before the paste is applied, so "$abc" pastes as
                // "abc" and text copied by OnTBCopy comes back without its prefix.
                text = text.TrimStart('$');
                DataObject data = new DataObject();
                data.SetData(e.FormatToApply, text);
                e.DataObject = data;
            }
            catch
            {

            }
        }
        private void CheckComboBox_ItemSelectionChanged(object sender, Xceed.Wpf.Toolkit.Primitives.ItemSelectionChangedEventArgs e)
        {
            try
            {
                if (App.DesignersTabControl != null)
                {

                    TabItem currentTab = App.DesignersTabControl.SelectedContent as TabItem;
                    // Every item check or uncheck pushes one undo entry; no designer refresh
                    // happens here.
                    currentTab.Content.PushToUndoList();
                }
            }
            catch
            {

            }
        }

    }
}
