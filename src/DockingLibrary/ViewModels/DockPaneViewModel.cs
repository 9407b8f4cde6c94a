using System.ComponentModel;

namespace DockingLibrary.ViewModels
{
    /// <summary>
    /// What the manager's header and side-strip button of one pane bind to: its title, whether it
    /// is auto-hidden, and the commands that pin it, unpin it and slide it open.
    /// </summary>
    public class DockPaneViewModel : INotifyPropertyChanged
    {
        private string title = "";
        private bool isAutoHidden;

        public DockPaneViewModel(DockableContent pane)
        {
            ToggleAutoHideCommand = new DockCommand(() =>
            {
                if (IsAutoHidden)
                    pane.DockManager.DockPane(pane);
                else
                    pane.DockManager.AutoHide(pane);
            }, () => pane.DockManager != null && pane.DockStyle != null);
            FlyoutCommand = new DockCommand(() => pane.DockManager.ToggleFlyout(pane),
                () => pane.DockManager != null && pane.DockManager.CanOpenDockWindow);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get => title;
            set
            {
                title = value ?? "";
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            }
        }

        public bool IsAutoHidden
        {
            get => isAutoHidden;
            set
            {
                isAutoHidden = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAutoHidden)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PinGlyph)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PinToolTip)));
            }
        }

        /// <summary>Segoe MDL2 Assets glyph of the header button: Pin while auto-hidden, Unpin while docked.</summary>
        public string PinGlyph => IsAutoHidden ? "\uE718" : "\uE77A";

        public string PinToolTip => IsAutoHidden ? "Dock" : "Auto Hide";

        /// <summary>Docks an auto-hidden pane, or auto-hides a docked one.</summary>
        public DockCommand ToggleAutoHideCommand { get; }

        /// <summary>Slides an auto-hidden pane over the centre, or back when it is open, as the manager allows.</summary>
        public DockCommand FlyoutCommand { get; }
    }
}
