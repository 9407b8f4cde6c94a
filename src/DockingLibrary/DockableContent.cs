using System.Windows.Controls;
using DockingLibrary.ViewModels;

namespace DockingLibrary
{
    /// <summary>
    /// A pane that a DockManager lays out: docked at the side DockStyle names, auto-hidden on that
    /// side's strip, or, with no DockStyle, as a document in the centre.
    /// </summary>
    public class DockableContent : UserControl
    {
        public DockableContent()
        {
            ViewModel = new DockPaneViewModel(this);
        }

        /// <summary>What the manager's header and strip button of this pane bind to.</summary>
        public DockPaneViewModel ViewModel { get; }

        /// <summary>The manager that Show and AutoHide place this pane in.</summary>
        public DockManager DockManager { get; set; }

        /// <summary>The side the pane docks at; null makes it a centre document.</summary>
        public Dock? DockStyle { get; set; }

        /// <summary>The width the pane takes when it is first shown.</summary>
        public double InitialWidth { get; set; } = 250;

        public string Title
        {
            get => ViewModel.Title;
            set => ViewModel.Title = value;
        }

        public PaneState CurrentState { get; internal set; } = PaneState.Hidden;

        /// <summary>The width the pane has, docked or slid open; the splitter changes it.</summary>
        public double CurrentWidth { get; internal set; }

        /// <summary>Header and content as the manager shows them; built on the first Show.</summary>
        internal DockPanel Frame { get; set; }

        /// <summary>The button on the side strip while the pane is auto-hidden.</summary>
        internal Button StripButton { get; set; }

        /// <summary>Places the pane in its manager: docked (or slid open, when auto-hidden), or in the centre.</summary>
        public void Show()
        {
            DockManager.Show(this);
        }

        /// <summary>Moves a docked side pane onto its side strip.</summary>
        public void AutoHide()
        {
            DockManager.AutoHide(this);
        }
    }
}
