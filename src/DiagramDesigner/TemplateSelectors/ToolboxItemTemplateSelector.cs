/*
 * Chooses the list or grid template for toolbox entries according to the display mode set on the
 * enclosing toolbox's settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ToolboxDesigner.Core;

namespace DiagramDesigner.TemplateSelectors
{
    public class ToolboxItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate GridTemplate { get; set; }
        public DataTemplate ListTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Any item other than ToolboxItemSettings gets null, which leaves WPF to its default;
            // an unrecognised ToolboxType also falls back to the grid.
            if (item is ToolboxItemSettings)
            {
	            ToolboxSettings grp = this.FindParentDataContext<ToolboxSettings>(container);
            	switch (grp.ToolboxGridType)
	            {
	                case ToolboxType.List: return ListTemplate;
	                case ToolboxType.Grid: return GridTemplate;
	                default:
	            		return GridTemplate;
	            }
            }
            return null;
        }

        /// <summary>
        /// Climbs the visual tree one parent at a time and returns the first DataContext of type T;
        /// it expects such an ancestor to be reachable through FrameworkElement parents.
        /// </summary>
        private T FindParentDataContext<T>(DependencyObject child) where T : class
        {
            FrameworkElement p = VisualTreeHelper.GetParent(child) as FrameworkElement;
            T dataContext = p.DataContext as T;
            if (dataContext != null)
                return dataContext;
            return FindParentDataContext<T>(p);
        }
    }
}
