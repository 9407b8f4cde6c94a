/*
 * The root node of the solution tree, holding a display name and the project items it shows as
 * children. Children is the same collection as Projects.
 */
using DiagramDesigner.Models;
using System.Collections;
using System.Collections.ObjectModel;

namespace DiagramDesigner.ViewModels
{
    public class SolutionRootItem : TreeViewItem
    {
        private string _displayName;

        public ObservableCollection<SolutionProjectItem> Projects { get; set; }

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        /// <summary>
        /// Setting Projects raises no notification, so OnChildrenChanged must be called after
        /// replacing it.
        /// </summary>
        public IList Children => Projects;

        public SolutionRootItem(string displayName, ObservableCollection<SolutionProjectItem> projects)
        {
            // The field is set directly, so construction raises no change notification.
            _displayName = displayName;
            Projects = projects;
        }

        public void OnChildrenChanged()
        {
            OnPropertyChanged(nameof(Children));
        }
    }
}
