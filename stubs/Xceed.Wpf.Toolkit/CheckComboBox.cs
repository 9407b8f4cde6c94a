// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Shows its items as check boxes. SelectedValue holds the checked items' text joined by
    /// Delimiter in the items' order, e.g. "A,C"; checking or unchecking an item rewrites it and
    /// raises ItemSelectionChanged.
    /// </summary>
    public class CheckComboBox : ItemsControl
    {
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register("SelectedValue", typeof(string), typeof(CheckComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((CheckComboBox)d).UpdateChecks()));
        public static readonly RoutedEvent ItemSelectionChangedEvent = EventManager.RegisterRoutedEvent("ItemSelectionChanged", RoutingStrategy.Bubble, typeof(ItemSelectionChangedEventHandler), typeof(CheckComboBox));

        const string Delimiter = ",";

        bool updating;

        public string SelectedValue
        {
            get { return (string)GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }

        public event ItemSelectionChangedEventHandler ItemSelectionChanged
        {
            add { AddHandler(ItemSelectionChangedEvent, value); }
            remove { RemoveHandler(ItemSelectionChangedEvent, value); }
        }

        protected override DependencyObject GetContainerForItemOverride() => new CheckBox();

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var check = (CheckBox)element;
            check.IsChecked = IsSelected(item);
            check.Checked += OnCheckChanged;
            check.Unchecked += OnCheckChanged;
        }

        bool IsSelected(object item)
        {
            return (SelectedValue ?? "").Split(new[] { Delimiter }, System.StringSplitOptions.None).Contains($"{item}");
        }

        void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            if (updating) return;
            updating = true;
            SelectedValue = string.Join(Delimiter, Items.Cast<object>().Where(i => (ItemContainerGenerator.ContainerFromItem(i) as CheckBox)?.IsChecked == true));
            updating = false;
            RaiseEvent(new ItemSelectionChangedEventArgs(ItemSelectionChangedEvent, this));
        }

        void UpdateChecks()
        {
            if (updating) return;
            updating = true;
            foreach (var item in Items)
                if (ItemContainerGenerator.ContainerFromItem(item) is CheckBox check) check.IsChecked = IsSelected(item);
            updating = false;
        }
    }
}
