// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public delegate void PropertyValueChangedEventHandler(object sender, PropertyValueChangedEventArgs e);

    /// <summary>
    /// Lists the browsable properties of SelectedObject, grouped by category, one editor each.
    /// Categories follow the CategoryOrder attributes of the object's class, properties their
    /// PropertyOrder and then their display name.
    /// </summary>
    public class PropertyGrid : UserControl
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register("SelectedObject", typeof(object), typeof(PropertyGrid), new PropertyMetadata(null, (d, e) => ((PropertyGrid)d).Update()));
        public static readonly RoutedEvent PropertyValueChangedEvent = EventManager.RegisterRoutedEvent("PropertyValueChanged", RoutingStrategy.Bubble, typeof(PropertyValueChangedEventHandler), typeof(PropertyGrid));

        /// <summary>
        /// Editors that the grid's markup gives for properties by name or by type.
        /// </summary>
        public EditorDefinitionCollection EditorDefinitions { get; } = new EditorDefinitionCollection();

        /// <summary>
        /// The rows shown, which follow the selected object until the list is rebuilt.
        /// </summary>
        readonly List<PropertyItem> items = new List<PropertyItem>();

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set { SetValue(SelectedObjectProperty, value); }
        }

        /// <summary>
        /// Raised after an editor has written a new value into the selected object.
        /// </summary>
        public event PropertyValueChangedEventHandler PropertyValueChanged
        {
            add { AddHandler(PropertyValueChangedEvent, value); }
            remove { RemoveHandler(PropertyValueChangedEvent, value); }
        }

        /// <summary>
        /// Rebuilds the list from the selected object, so changed values and properties show.
        /// </summary>
        public void Update()
        {
            items.ForEach(i => i.Detach());
            items.Clear();
            var panel = new StackPanel();
            Grid.SetIsSharedSizeScope(panel, true);

            object instance = SelectedObject;
            if (instance != null)
            {
                var categoryOrder = instance.GetType().GetCustomAttributes(typeof(CategoryOrderAttribute), true).Cast<CategoryOrderAttribute>()
                    .GroupBy(a => a.Name).ToDictionary(g => g.Key, g => g.First().Order);
                var categories = TypeDescriptor.GetProperties(instance).Cast<PropertyDescriptor>()
                    .Where(p => p.IsBrowsable)
                    .GroupBy(p => p.Category ?? "")
                    .OrderBy(g => categoryOrder.TryGetValue(g.Key, out int order) ? order : int.MaxValue)
                    .ThenBy(g => g.Key);
                foreach (var category in categories)
                {
                    var rows = new StackPanel();
                    foreach (var property in category.OrderBy(p => p.Attributes.OfType<PropertyOrderAttribute>().FirstOrDefault()?.Order ?? 0).ThenBy(p => p.DisplayName))
                    {
                        var item = new PropertyItem(instance, property, EditorDefinitions);
                        items.Add(item);
                        rows.Children.Add(item);
                    }
                    panel.Children.Add(new Expander { Header = category.Key, IsExpanded = true, Content = rows });
                }
            }
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        }
    }

    public class PropertyValueChangedEventArgs : RoutedEventArgs
    {
        public PropertyValueChangedEventArgs(RoutedEvent routedEvent, object source, object oldValue, object newValue) : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }

        public object NewValue { get; }
    }
}
