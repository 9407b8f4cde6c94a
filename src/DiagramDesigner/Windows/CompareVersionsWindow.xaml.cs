/*
 * Compares two saved project files and shows the differences in a filterable grid. The browse
 * buttons fill the view model's left and right paths. but_compare_Click passes those paths, with
 * the view model's options, to ProjectComparisonService and copies the resulting items into
 * Results, which the grid displays. Filtering by category and by differences only is applied to
 * the grid's default collection view, so GetVisibleItems, the status line and the saved report all
 * reflect the rows currently shown. A change to either filter property in the view model re-runs
 * the filter through the PropertyChanged subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using DiagramDesigner.Infrastructure.Compare;
using DiagramDesigner.ViewModels;
using Microsoft.Win32;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Логика взаимодействия для CompareVersionsWindow.xaml
    /// </summary>
    public partial class CompareVersionsWindow : Window
    {
        private readonly CompareVersionsViewModel _viewModel = new CompareVersionsViewModel();
        private readonly ProjectComparisonService _comparisonService = new ProjectComparisonService();

        public CompareVersionsWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CompareVersionsViewModel.SelectedCategory) ||
                e.PropertyName == nameof(CompareVersionsViewModel.ShowDifferencesOnly))
            {
                RefreshFilter();
            }
        }

        private void but_leftBrowse_Click(object sender, RoutedEventArgs e)
        {
            string path = SelectProjectFile(_viewModel.LeftProjectPath);
            // An empty path means the dialog was cancelled, so the previous path is kept.
            if (path.IsNotEmpty()) _viewModel.LeftProjectPath = path;
        }

        private void but_rightBrowse_Click(object sender, RoutedEventArgs e)
        {
            string path = SelectProjectFile(_viewModel.RightProjectPath);
            if (path.IsNotEmpty()) _viewModel.RightProjectPath = path;
        }

        private async void but_compare_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.LeftProjectPath.IsEmpty() || _viewModel.RightProjectPath.IsEmpty())
            {
                MessageBox.Show(Languages.Properties.Resources.CompareVersionsNeedBothProjects, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // UpdateStatusText does nothing while IsBusy is true, so the summary from
            // RefreshFilter inside the try is skipped. This flag lets the finally block recompute
            // it once IsBusy is cleared, and it stays false on failure so the failure text
            // remains.
            bool refreshStatusAfterCompletion = false;
            try
            {
                _viewModel.IsBusy = true;
                _viewModel.StatusText = Languages.Properties.Resources.CompareVersionsInProgress;

                // Yield once so the busy state is rendered before loading both projects.
                await Task.Yield();

                // Compare is called synchronously on the UI thread after the yield, so the window
                // does not respond until it returns.
                var result = _comparisonService.Compare(_viewModel.LeftProjectPath, _viewModel.RightProjectPath, _viewModel.BuildOptions());
                // Results is cleared only after Compare succeeds, so a failed comparison leaves
                // the earlier results in place.
                _viewModel.Results.Clear();
                for (int i = 0; i < result.Items.Count; i++) _viewModel.Results.Add(result.Items[i]);

                RefreshFilter();
                refreshStatusAfterCompletion = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
                _viewModel.StatusText = Languages.Properties.Resources.CompareVersionsFailed;
            }
            finally
            {
                _viewModel.IsBusy = false;
                if (refreshStatusAfterCompletion)
                    UpdateStatusText();
            }
        }

        private void but_save_Click(object sender, RoutedEventArgs e)
        {
            // The report contains only the rows that pass the current filter, not all results.
            var items = GetVisibleItems();
            if (items.Count == 0)
            {
                MessageBox.Show(Languages.Properties.Resources.CompareVersionsNoRowsToSave, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            var dialog = new SaveFileDialog();
            dialog.Title = Languages.Properties.Resources.CompareVersionsSaveReport;
            dialog.Filter = "Excel files (*.xlsx)|*.xlsx|Text Files (*.txt)|*.txt";
            dialog.FileName = "CompareReport.xlsx";

            if (dialog.ShowDialog() != true) return;

            try
            {
                ProjectComparisonExporter.Save(dialog.FileName, items, _viewModel.LeftProjectPath, _viewModel.RightProjectPath);
                _viewModel.StatusText = Languages.Properties.Resources.CompareVersionsReportSaved + ": " + dialog.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void but_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private string SelectProjectFile(string currentValue)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = $"Projects (*.{Models.Globals.Variables.ProjectExtension})|*.{Models.Globals.Variables.ProjectExtension}|All files (*.*)|*.*";
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;

            if (currentValue.IsNotEmpty())
            {
                try
                {
                    // GetDirectoryName throws on malformed paths; the catch leaves the dialog's
                    // default folder in place.
                    dialog.InitialDirectory = System.IO.Path.GetDirectoryName(currentValue);
                }
                catch
                {
                }
            }

            // Returns "" on cancel, which callers treat as no change.
            return dialog.ShowDialog() == true ? dialog.FileName : "";
        }

        private void RefreshFilter()
        {
            var view = CollectionViewSource.GetDefaultView(grid_results.ItemsSource);
            if (view == null) return;

            // The predicate reads the view model each time it runs, so Refresh applies the current
            // settings. Example: with ShowDifferencesOnly on and category "All", only rows with
            // IsDifference pass. With a specific category chosen, the category match ignores
            // letter case.
            view.Filter = item =>
            {
                var row = item as DiffItem;
                if (row == null) return false;

                if (_viewModel.ShowDifferencesOnly && !row.IsDifference)
                    return false;

                // An empty selection or the localized "All" label accepts every row that passed
                // the differences check.
                if (_viewModel.SelectedCategory.IsEmpty() || _viewModel.SelectedCategory == Languages.Properties.Resources.CompareVersionsAll)
                    return true;

                return string.Equals(row.Category, _viewModel.SelectedCategory, StringComparison.OrdinalIgnoreCase);
            };
            view.Refresh();

            UpdateStatusText();
        }

        private List<DiffItem> GetVisibleItems()
        {
            var view = CollectionViewSource.GetDefaultView(grid_results.ItemsSource);
            // Without a collection view, for example with no ItemsSource, every result counts as
            // visible.
            if (view == null) return _viewModel.Results.ToList();

            return view.Cast<DiffItem>().ToList();
        }

        private void UpdateStatusText()
        {
            if (_viewModel.IsBusy) return;

            int total = _viewModel.Results.Count;
            int visible = GetVisibleItems().Count;
            // Differences are counted over all results, not only the visible ones. Example: with
            // 10 results, 3 differences and the differences-only filter on, the differences format
            // receives 3, 3 and 10. With no differences, the other format receives the visible and
            // total counts.
            int different = _viewModel.Results.Count(r => r.IsDifference);
            if (different == 0)
            {
                _viewModel.StatusText = string.Format(Languages.Properties.Resources.CompareVersionsNoDifferencesStatus, visible, total);
            }
            else
            {
                _viewModel.StatusText = string.Format(Languages.Properties.Resources.CompareVersionsDifferencesStatus, different, visible, total);
            }
        }
    }
}
