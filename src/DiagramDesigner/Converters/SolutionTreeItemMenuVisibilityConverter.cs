/*
 * Decides whether a context-menu entry shows for a solution tree item. The converter parameter
 * names a rule, and the bound item is tested against it by its type and, for some rules, by a flag
 * on the item. A match gives Visible; no match, an unknown rule name or a null item gives
 * Collapsed, so hidden entries take up no space.
 */
using DiagramDesigner.ViewModels;
using System;
using System.Windows;
using System.Windows.Data;

namespace DiagramDesigner.Converters
{
    public class SolutionTreeItemMenuVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // String interpolation turns a null parameter into an empty string, which falls to the
            // default case instead of throwing; rule names are matched case-sensitively.
            string param = $"{parameter}";
            bool result;

            switch (param)
            {
                case "project": result = value is SolutionProjectItem; break;
                case "projectOrFolder": result = value is SolutionProjectItem || value is ProjectFolderItem; break;
                case "folder": result = value is ProjectFolderItem; break;
                case "file": result = value is ProjectFileItem; break;
                // This rule reads IsDiagram, not the IsFileDiagram flag that the file-kind
                // converter uses.
                case "diagramFile": result = value is ProjectFileItem fileItem && fileItem.IsDiagram; break;
                case "fileOrLink": result = value is ProjectFileItem || value is ProjectLinkItem; break;
                case "link": result = value is ProjectLinkItem; break;
                case "referencesFolder": result = value is ReferencesFolder; break;
                case "reference": result = value is ReferencesItem; break;
                case "referenceExternal": result = value is ReferencesItem referenceItem && referenceItem.IsExternal; break;
                // Any link item qualifies, while a file item qualifies only when IsNotInProject is
                // set.
                case "addToProject": result = (value is ProjectFileItem projectFileItem && projectFileItem.IsNotInProject) || value is ProjectLinkItem; break;
                case "memberItem": result = value is ProjectFolderItem || value is ProjectFileItem || value is ProjectLinkItem; break;
                case "renameable": result = value is SolutionProjectItem || value is ProjectFolderItem || value is ProjectFileItem; break;
                case "showable": result = value is SolutionRootItem || value is SolutionProjectItem || value is ProjectFolderItem || value is ProjectFileItem || value is ProjectLinkItem; break;
                case "removeProject": result = value is SolutionProjectItem; break;
                case "activeMarker": result = value is SolutionProjectItem projectItem && projectItem.IsActive; break;
                default: result = false; break;
            }
            return result ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
