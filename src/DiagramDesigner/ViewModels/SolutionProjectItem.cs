/*
 * Wraps a ProjectViewModel as a solution tree node, reading its file, name and children through
 * the wrapped project, so a null project gives a null file and null children. These computed
 * properties raise no notifications of their own, so Refresh must be called after the project
 * changes.
 */
using DiagramDesigner.Models;
using System.Collections;
using System.IO;

namespace DiagramDesigner.ViewModels
{
    public class SolutionProjectItem : TreeViewItem
    {
        private bool _isActive;

        internal ProjectViewModel Project { get; }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public FileInfo ProjectFile => Project?.ProjectFile;

        public string DisplayName
        {
            get
            {
                // The name falls back in order: the file name without extension (for example
                // "Shapes.xml" gives "Shapes"), then the header without extension, then a
                // localized default.
                if (ProjectFile != null)
                {
                    return Path.GetFileNameWithoutExtension(ProjectFile.Name);
                }
                else if (Project?.Header.IsNotEmpty() == true)
                {
                    return Path.GetFileNameWithoutExtension(Project.Header);
                }
                else return Languages.Properties.Resources.SolutionProjectDefaultName;
            }
        }

        public IList Children => Project?.Children;

        internal SolutionProjectItem(ProjectViewModel project)
        {
            Project = project;

            // Project nodes start expanded in the tree.
            IsExpanded = true;
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Children));
        }

        public override string ToString()
        {
            // Gives the full path when a file exists, otherwise the display name.
            return ProjectFile?.FullName ?? DisplayName;
        }
    }
}
