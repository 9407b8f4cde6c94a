/*
 * Runs a progress window on its own STA thread while the calling thread does the work and reports
 * steps. StartProgress stores the text and limits, then starts a background thread that creates a
 * LoadProgressWindow with this instance as Main and runs a dispatcher. It blocks until
 * WindowLoaded turns true. The Step methods raise WindowProgress with a percentage of Value over
 * Maximum, and StopProgress raises WindowClose.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace DiagramDesigner
{
    public class ClassShowProgress
    {
        #region Events
        public event EventHandler WindowClose;
        public event EventHandler<int> WindowProgress;
        #endregion

        #region Variables
        public string WindowText { get; set; } = "";
        public bool WindowLoaded { get; set; } = false;
        public int Value { get; set; } = 0;
        public int Maximum { get; set; } = 0;
        public bool IsIndeterminate { get; set; } = false;
        #endregion

        #region Functions
        public void StartProgress(string windowText, int maximum = 0, bool isIndeterminate = true)
        {
            try
            {
                this.WindowText = windowText;
                this.Value = 0;
                this.Maximum = maximum;
                this.IsIndeterminate = isIndeterminate;
                this.WindowLoaded = false;
                // Maximum is forced to at least 1 so the percentage never divides by zero; for
                // example, a maximum of 0 with one step reports 100.
                if (Maximum <= 0) Maximum = 1;
                // The tab control rectangle is read here on the calling thread and handed to the
                // window thread as its start argument.
                var rect = App.GetDesignersTabControlRect();

                var th = new Thread(progressWindowThreadProcessed);
                th.SetApartmentState(ApartmentState.STA);
                th.IsBackground = true;
                th.Start(rect);

                // Blocks the caller until WindowLoaded becomes true, polling every 100 ms and
                // pumping App.DoEvents so the caller's own UI keeps responding. The window
                // receives this instance as Main.
                while (!this.WindowLoaded)
                {
                    Thread.Sleep(100);
                    App.DoEvents();
                }
            }
            catch { }
        }
        private void progressWindowThreadProcessed(object obj)
        {
            try
            {
                // Installs a dispatcher context for this thread, so work posted from the window
                // runs on this thread's dispatcher.
                System.Threading.SynchronizationContext.SetSynchronizationContext(
                    new System.Windows.Threading.DispatcherSynchronizationContext(
                        System.Windows.Threading.Dispatcher.CurrentDispatcher));

                var rect = (System.Drawing.Rectangle)obj;
                var managedWindow = new LoadProgressWindow();
                // Inside the handler, CurrentDispatcher is this thread's dispatcher, so closing
                // the window ends Dispatcher.Run below and lets the thread finish.
                managedWindow.Closed += (s, e) => System.Windows.Threading.Dispatcher.CurrentDispatcher.
                    BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                managedWindow.Main = this;
                managedWindow.MainWindowRect = rect;
                managedWindow.Show();

                System.Windows.Threading.Dispatcher.Run();

                return;
            }
            catch { }
        }
        public void StepProgressDiagram(string fileName)
        {
            // Counts only files whose extension, dot included and compared case-sensitively,
            // matches the diagram extension. Unlike StepProgress, it does not pump App.DoEvents.
            if (System.IO.Path.GetExtension(fileName) == "." + Models.Globals.Variables.DiagramExtension)
            {
                this.Value++;
                // Example: Value 3 of Maximum 8 gives 3/8*100 = 37.5, which the int cast truncates
                // to 37.
                WindowProgress?.Invoke(this, (int)((double)this.Value / this.Maximum * 100.0));
            }
        }
        public void StepProgress()
        {
            this.Value++;
            WindowProgress?.Invoke(this, (int)((double)this.Value / this.Maximum * 100.0));
            App.DoEvents();
        }
        public void StepProgressIndeterminate()
        {
            // Indeterminate mode always reports 0 and leaves Value unchanged.
            WindowProgress?.Invoke(this, 0);
            App.DoEvents();
        }
        public void StopProgress()
        {
            WindowClose?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }
}
