// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>
    /// One row of the grid: the property's name and its editor. Value is read from the instance,
    /// and again whenever the instance raises PropertyChanged for this property; each change made
    /// here is written back through the descriptor and raises PropertyGrid.PropertyValueChanged.
    /// </summary>
    public class PropertyItem : ContentControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(PropertyItem), new PropertyMetadata(null, OnValueChanged));

        bool loading;

        readonly EditorDefinitionCollection editorDefinitions;

        internal PropertyItem(object instance, PropertyDescriptor propertyDescriptor, EditorDefinitionCollection editorDefinitions)
        {
            this.editorDefinitions = editorDefinitions;
            Instance = instance;
            PropertyDescriptor = propertyDescriptor;
            ReadValue();
            if (instance is INotifyPropertyChanged notifying) notifying.PropertyChanged += OnInstancePropertyChanged;

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "PropertyName" });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var label = new TextBlock { Text = DisplayName, Margin = new Thickness(4, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(propertyDescriptor.Description)) label.ToolTip = propertyDescriptor.Description;
            row.Children.Add(label);
            var editor = CreateEditor();
            Grid.SetColumn(editor, 1);
            row.Children.Add(editor);
            Content = row;
        }

        public object Instance { get; }

        public PropertyDescriptor PropertyDescriptor { get; }

        public string DisplayName => PropertyDescriptor.DisplayName;

        public string PropertyName => PropertyDescriptor.Name;

        public bool IsReadOnly => PropertyDescriptor.IsReadOnly;

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        void ReadValue()
        {
            loading = true;
            Value = PropertyDescriptor.GetValue(Instance);
            loading = false;
        }

        void OnInstancePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyName) ReadValue();
        }

        /// <summary>
        /// Stops following the instance; the grid calls it when it drops this row.
        /// </summary>
        internal void Detach()
        {
            if (Instance is INotifyPropertyChanged notifying) notifying.PropertyChanged -= OnInstancePropertyChanged;
        }

        static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (PropertyItem)d;
            if (item.loading) return;
            item.PropertyDescriptor.SetValue(item.Instance, e.NewValue);
            item.RaiseEvent(new PropertyValueChangedEventArgs(PropertyGrid.PropertyValueChangedEvent, item, e.OldValue, e.NewValue));
        }

        /// <summary>
        /// The ITypeEditor named by the property's EditorAttribute (its DataContext, unless it sets
        /// one, is this item), else the grid's EditingTemplate
        /// for the property's name or type, else a check box for bool, a combo box for an enum and
        /// a text box that converts with the type's converter.
        /// </summary>
        FrameworkElement CreateEditor()
        {
            var editorType = PropertyDescriptor.Attributes.OfType<EditorAttribute>()
                .Select(a => Type.GetType(a.EditorTypeName))
                .FirstOrDefault(t => t != null && typeof(ITypeEditor).IsAssignableFrom(t));
            if (editorType != null)
            {
                var editor = ((ITypeEditor)Activator.CreateInstance(editorType)).ResolveEditor(this);
                if (editor.DataContext == null) editor.DataContext = this;
                return editor;
            }

            Type type;
            try { type = PropertyDescriptor.PropertyType; }
            catch (Exception) { type = typeof(object); }
            var definition = editorDefinitions.Find(PropertyName, type);
            if (definition != null)
                return new ContentPresenter { Content = this, ContentTemplate = definition.EditingTemplate };
            var binding = new Binding("Value") { Source = this, Mode = IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay, ValidatesOnExceptions = true };
            if (type == typeof(bool))
            {
                var check = new CheckBox { IsEnabled = !IsReadOnly, VerticalAlignment = VerticalAlignment.Center };
                check.SetBinding(ToggleButton.IsCheckedProperty, binding);
                return check;
            }
            if (type.IsEnum)
            {
                var combo = new ComboBox { ItemsSource = Enum.GetValues(type), IsEnabled = !IsReadOnly };
                combo.SetBinding(Selector.SelectedItemProperty, binding);
                return combo;
            }
            binding.Converter = new TextConverter(TypeDescriptor.GetConverter(type));
            var text = new TextBox { IsReadOnly = IsReadOnly };
            text.SetBinding(TextBox.TextProperty, binding);
            return text;
        }

        class TextConverter : IValueConverter
        {
            readonly TypeConverter converter;

            public TextConverter(TypeConverter converter)
            {
                this.converter = converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return converter.ConvertToString(null, culture, value);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromString(null, culture, (string)value) : value;
            }
        }
    }
}
