/*
 * Code-behind for a dialog that edits DiagramArgument rows held by a RobotEditArgumentViewModel.
 * The first Loaded event caches the hosting window and view model, hands the window to the model,
 * and fills the filtered variable list. Typing in the insert-variable combo refilters that list.
 * Clicking a variable button appends the variable, marked with '$', to the selected row's
 * expression. The expression editor runs a modal ExpressionWindow two-way bound to ExpressionEdit
 * and copies its result into the row. Importing arguments asks for confirmation first when
 * arguments already exist.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;


namespace DiagramDesigner.Views
{
    public partial class RobotEditArgumentView : UserControl
    {

        /// <summary>
        /// Staging value for the expression editor. It is seeded from the row, updated through the
        /// two-way binding while the window is open, and copied back afterwards.
        /// </summary>
        public string ExpressionEdit { get; set; } = "";
        Window ParentWindow = null;
        DiagramDesigner.ViewModels.RobotEditArgumentViewModel ThisModel = null;
        /// <summary>
        /// Setup runs only once, even though Loaded can fire again when the control re-enters the
        /// visual tree.
        /// </summary>
        bool IsFirstLoaded = true;
        public RobotEditArgumentView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (IsFirstLoaded)
                {
                    if (ParentWindow == null) ParentWindow = Window.GetWindow(this);
                    if (ThisModel == null) ThisModel = this.DataContext as DiagramDesigner.ViewModels.RobotEditArgumentViewModel;
                    // If the DataContext is not a RobotEditArgumentViewModel, this line throws and
                    // the catch skips the rest. IsFirstLoaded then stays true, so the next Loaded
                    // tries again.
                    ThisModel.ThisWindow = ParentWindow;

                    FillFilteredListCurrentVariables();
                    IsFirstLoaded = false;
                }
            }
            catch
            {

            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow != null) ParentWindow.Close();
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            // Save runs before closing. With no view model the window still closes.
            ThisModel?.Save();
            if (ParentWindow != null) ParentWindow.Close();
        }

        private void butDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the row behind the first selected cell is deleted. With no selection,
                // nothing happens.
                if (argumentsDataGrid.SelectedCells.Count == 0) return;

                DataGridCellInfo SelectInfo = argumentsDataGrid.SelectedCells[0];

                ThisModel?.Delete(SelectInfo.Item);
            }
            catch
            {

            }
        }

        private void comboInsertVariable_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {

            FillFilteredListCurrentVariables();
        }

        void FillFilteredListCurrentVariables()
        {
            try
            {
                // The filtered list is cleared and refilled on every call. If ThisModel is null,
                // the exception is caught and the list is left as it was.
                ThisModel.FilteredListCurrentVariables.Clear();
                var Filter = comboInsertVariable.Text.ToLower();

                // A variable is kept when IsEmpty reports the filter empty, or when its
                // lower-cased name contains the lower-cased filter. For example, "arm" keeps
                // "LeftArm".
                foreach (var Item in ThisModel.ListCurrentVariables)
                {
                    if (Filter.IsEmpty())
                    {
                        ThisModel.FilteredListCurrentVariables.Add(Item);
                        continue;
                    }

                    if (Item.ToLower().Contains(Filter))
                    {
                        ThisModel.FilteredListCurrentVariables.Add(Item);
                        continue;
                    }
                }
            }
            catch
            {

            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The drop-down is closed before any of the early returns below.
                comboInsertVariable.IsDropDownOpen = false;

                var ThisButten = sender as Button;
                if (ThisButten == null) return;


                if (argumentsDataGrid.SelectedCells.Count == 0) return;
                var item = argumentsDataGrid.SelectedCells[0].Item as DiagramDesigner.Models.DiagramArgument;
                if (item == null) return;
                TextBlock block = ThisButten.Content as TextBlock;
                if (block == null) return;
                string text = block.Text ?? "";

                // For example, expression "p1" with button text "speed" becomes "p1$speed". The
                // explicit notification lets bound views show the change.
                item.Expression = item.Expression + "$" + text;
                item.OnPropertyChanged("Expression");
            }
            catch
            {

            }
        }

        private void comboInsertVariable_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the combo opens its drop-down to show the filtered variables.
            comboInsertVariable.IsDropDownOpen = true;
        }

        private void butExpressionEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (argumentsDataGrid.SelectedCells.Count == 0) return;

                DataGridCellInfo SelectInfo = argumentsDataGrid.SelectedCells[0];

                OnExpressionEdit(SelectInfo.Item);
            }
            catch
            {

            }
        }

        private void OnExpressionEdit(object item)
        {
            try
            {

                var DataRow = item as DiagramDesigner.Models.DiagramArgument;
                if (DataRow == null) return;


                // ExpressionEdit is seeded before the binding is attached, so the two-way binding
                // starts the window's Value at the row's expression.
                ExpressionEdit = DataRow.Expression;

                var LocalExpression = new ToolboxDesigner.Core.Expression(ExpressionEdit);
                var win = new ToolboxDesigner.Windows.ExpressionWindow(LocalExpression);
                win.Owner = ParentWindow;


                Binding LocalBinding = new Binding("ExpressionEdit");
                LocalBinding.Source = this;
                LocalBinding.Mode = BindingMode.TwoWay;

                BindingOperations.SetBinding(win, ToolboxDesigner.Windows.ExpressionWindow.ValueProperty, LocalBinding);

                // ShowDialog blocks until the editor closes, by which time ExpressionEdit holds
                // any value the window pushed through the binding.
                win.ShowDialog();
                DataRow.Expression = ExpressionEdit;
                DataRow.OnPropertyChanged("Expression");

                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Activating the dialog again returns focus to it after the modal editor
                    // closes.
                    ParentWindow.Activate();

                }));

            }
            catch
            {

            }
        }

        private void butImportArgs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When arguments exist, any answer but Yes cancels the import. An empty list
                // imports without asking.
                if (ThisModel.Arguments.Count>0)
                {
                    var WinResult = ClassSystem.MessageQuestion(ParentWindow, Languages.Properties.Resources.ImportArgClearQuestion);
                    if (WinResult != MessageBoxResult.Yes) return;
                }
                ThisModel.OnImportArgs();

            }
            catch
            {

            }
        }
    }
}
