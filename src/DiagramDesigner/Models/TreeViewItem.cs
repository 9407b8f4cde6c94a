/*
 * Bindable tree node state holding selection, multi-selection, expansion and edit-mode flags. Each
 * flag starts false, and each setter goes through SetProperty so bound views are notified of
 * changes.
 */
using MVVM_Framework;

namespace DiagramDesigner.Models
{
    public class TreeViewItem : ViewModelBase
    {
        private bool _isSelected = false;
        public bool IsSelected { get { return _isSelected; } set { SetProperty(ref _isSelected, value); } }

        private bool _isMultiSelected = false;
        public bool IsMultiSelected { get { return _isMultiSelected; } set { SetProperty(ref _isMultiSelected, value); } }

        private bool _isExpanded = false;
        public bool IsExpanded { get { return _isExpanded; } set { SetProperty(ref _isExpanded, value); } }

        private bool _isEditMode = false;
        public bool IsEditMode { get { return _isEditMode; } set { SetProperty(ref _isEditMode, value); } }
    }
}
