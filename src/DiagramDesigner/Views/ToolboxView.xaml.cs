/*
 * Debounces the toolbox search box. Each text change restarts a one-second dispatcher timer, and
 * only when the timer fires is the trimmed text sent to the view model to rebuild the toolbox
 * list. Setup waits for a Loaded event that finds a ToolboxViewModel as DataContext. After that,
 * the model can push search text through its SetSearchText event, and a search it requested before
 * loading is applied at that moment.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Interaction logic for ToolboxView.xaml
    /// </summary>
    public partial class ToolboxView
    {
        public ToolboxView()
        {
            InitializeComponent();
            this.Loaded += ToolboxView_Loaded;
        }
        private System.Windows.Threading.DispatcherTimer TextChangedTimer = null;
        private string LastTextBoxText = "";
        private ViewModels.ToolboxViewModel ThisModel = null;
        private bool IsFirstLoad = true;

        private void ToolboxView_Loaded(object sender, RoutedEventArgs e)
        {
            if(IsFirstLoad)
            {
                ThisModel = this.DataContext as ViewModels.ToolboxViewModel;

                // Without a matching DataContext nothing is hooked up and IsFirstLoad stays true,
                // so a later Loaded event tries again.
                if (ThisModel == null) return;

                ThisModel.SetSearchText += ThisModel_SetSearchText;

                TextChangedTimer = new System.Windows.Threading.DispatcherTimer();
                TextChangedTimer.Tick += TextChangedTimer_Tick;
                TextChangedTimer.Interval = TimeSpan.FromMilliseconds(1000);
                IsFirstLoad = false;
                if (!string.IsNullOrEmpty(ThisModel.RequestedSearchText)) ThisModel_SetSearchText(this, ThisModel.RequestedSearchText);
            }
        }

        private void ThisModel_SetSearchText(object sender, string e)
        {
            //re-enter the old value, to re-trigger the changed event.
            this.text_SearchBlocks.Text = "";
            this.text_SearchBlocks.Text = e;
        }

        private void TextChangedTimer_Tick(object sender, EventArgs e)
        {
            TextChangedTimer.Stop();
            string TextFilter = this.text_SearchBlocks.Text.Trim();
            // Filters shorter than three characters become empty, so typing "ab" requests the
            // unfiltered list. LastTextBoxText then suppresses repeat requests for the same
            // effective filter, such as going from "a" to "ab".
            if (TextFilter.Length < 3) TextFilter = "";
            if (LastTextBoxText != TextFilter)
            {
                LastTextBoxText = TextFilter;
                ThisModel.GetAllToolBoxes(TextFilter);
                if(TextFilter.Length > 0) scrollBlocks.ScrollToHome();
            }
        }

        private void text_SearchBlocks_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stopping and starting again restarts the interval, so continued typing keeps
            // postponing the tick until one second passes without changes.
            TextChangedTimer.Stop();
            TextChangedTimer.Start();
        }
    }
}
