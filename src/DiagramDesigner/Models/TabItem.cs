/*
 * Bindable model for an editor tab wrapping a DiagramViewModel. TabIndex and IsPinned raise change
 * notifications through SetProperty. IsDiagram, IsMain and IsWelcome are computed from Content on
 * each read and raise nothing on their own, so Update must be called for bindings to pick up a
 * changed IsMain.
 */
using DiagramDesigner.ViewModels;
using MVVM_Framework;

namespace DiagramDesigner.Models
{
    internal sealed class TabItem : BindableBase
    {
        private int _tabIndex = 0;
        public int TabIndex { get { return _tabIndex; } set { SetProperty(ref _tabIndex, value); } }

        public DiagramViewModel Content { get; set; }

        public bool IsDiagram { get => Content?.IsDiagram ?? false; }
        public bool IsMain { get => IsDiagram ? Content?.FileItem?.Main is true : false; }
        /// <summary>
        /// With Content null, both IsDiagram and IsWelcome are false, because a null is neither
        /// true nor false for the pattern checks.
        /// </summary>
        public bool IsWelcome { get => Content?.IsDiagram is false; }

        private bool _isPinned = false;
        public bool IsPinned { get { return _isPinned; } set { SetProperty(ref _isPinned, value); } }

        internal void Update() => OnPropertyChanged(nameof(IsMain));
    }
}
