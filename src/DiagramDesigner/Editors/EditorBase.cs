/*
 * Generic Xceed property-grid editor that binds its Value to a PropertyItem and switches between a
 * display element and an editable control. Subclass constructors set EditableControl,
 * TextBlockElement and BindingValueProperty, and ResolveEditor then wires the binding. A click or
 * keyboard focus shows the editor. Return commits, Escape restores the snapshot in oldValue, and
 * losing focus pushes the control's binding to the source and hides it again. oldValue is
 * refreshed at resolve time and after each commit, so Escape always returns to the last committed
 * value.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner.Editors
{
    public class EditorBase<TValue> : UserControl
    ,
     ITypeEditor
    {

        /// <summary>
        /// The setter skips null, so assigning null through this property keeps the old value. WPF
        /// bindings call SetValue directly and bypass this guard.
        /// </summary>
        public TValue Value
        {
            get
            {
                return (TValue)GetValue(ValueProperty);
            }
            set
            {
                if (value != null)
                {
                    SetValue(ValueProperty, value);
                }
            }
        }

        /// <summary>
        /// Holds the watermark text for the property. Null assignments are ignored, just as in
        /// Value.
        /// </summary>
        public string DefaultValue
        {
            get
            {
                return (string)GetValue(DefaultValueProperty);
            }
            set
            {
                if (value != null)
                {
                    SetValue(DefaultValueProperty, value);
                }
            }
        }

        /// <summary>
        /// Last committed value. Escape restores it.
        /// </summary>
        TValue oldValue;

        /// <summary>
        /// The binding is one-way for read-only items, so the editor never writes back to them.
        /// oldValue is taken after the binding is set, so it captures the property's current value
        /// rather than default(TValue).
        /// </summary>
        public FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            Binding binding = new Binding("Value");
            binding.Source = propertyItem;
            binding.ValidatesOnExceptions = true;
            binding.ValidatesOnDataErrors = true;
            binding.NotifyOnValidationError = true;
            binding.Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
            BindingOperations.SetBinding(this, ValueProperty, binding);

            oldValue = Value;
            DefaultValue = ComputeDefaultValueAttributeForItem(propertyItem);

            return this;
        }

        /// <summary>
        /// Returns the Text of the first WatermarkAttribute on the property, or null if there is
        /// none.
        /// </summary>
        internal string ComputeDefaultValueAttributeForItem(PropertyItem item)
        {
            var defaultValueAttribute = item.PropertyDescriptor.Attributes.OfType<WatermarkAttribute>().FirstOrDefault();
            return defaultValueAttribute?.Text;
        }

        protected FrameworkElement EditableControl { get; set; }
        protected FrameworkElement TextBlockElement { get; set; }
        protected DependencyProperty BindingValueProperty { get; set; }
        public ObservableCollection<string> ItemsData { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Called by ShowEditor before the editable control appears, so subclasses can refresh
        /// ItemsData each time editing starts.
        /// </summary>
        public Action ItemsDataUpdater = null;

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(TValue), typeof(EditorBase<TValue>), new FrameworkPropertyMetadata(default(TValue), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register("DefaultValue", typeof(string), typeof(EditorBase<TValue>), new FrameworkPropertyMetadata());

        public EditorBase()
        {
            // No binding exists yet at construction, so Value is still default(TValue) here.
            DataContext = Value;
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Only a collapsed editor is opened. Clicks while editing pass straight through.
            if (EditableControl?.Visibility == Visibility.Collapsed)
            {
                ShowEditor();
            }

            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The snapshot is updated before the push, so a later Escape keeps this committed
            // value. If EditableControl has no binding on TextBox.Text, for example when it is a
            // grid, GetBindingExpression returns null and nothing is pushed.
            if (e.Key == Key.Return)
            {
                HideEditor();
                oldValue = Value;
                EditableControl.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
            if (e.Key == Key.Escape)
            {
                HideEditor();
                // Restores the snapshot, then pushes the control text so the source matches the
                // restored value.
                Value = oldValue;
                EditableControl.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // Focus moving between children inside this editor does not count as leaving it.
            if (!this.IsKeyboardFocusWithin)
            {
                EditableControl.GetBindingExpression(BindingValueProperty)?.UpdateSource();
                HideEditor();
                oldValue = Value;
            }
            base.OnLostKeyboardFocus(e);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // Tabbing into a collapsed editor opens it, and a TextBox gets all its text selected
            // so typing replaces the value.
            if (EditableControl.Visibility == Visibility.Collapsed)
            {
                ShowEditor();
                if (EditableControl is TextBox textBox)
                    textBox.SelectAll();
            }
            base.OnGotKeyboardFocus(e);
        }

        private void HideEditor()
        {
            // Does nothing until a subclass has assigned both elements.
            if (EditableControl == null || TextBlockElement == null) return;
            EditableControl.Visibility = Visibility.Collapsed;
            TextBlockElement.Visibility = Visibility.Visible;
        }

        private void ShowEditor()
        {
            if (EditableControl == null || TextBlockElement == null) return;
            ItemsDataUpdater?.Invoke();
            EditableControl.Visibility = Visibility.Visible;
            TextBlockElement.Visibility = Visibility.Collapsed;
            // The Focus call can re-enter OnGotKeyboardFocus, but the control is already Visible
            // by then, so ShowEditor is not called again.
            EditableControl.Focus();
        }

    }
}
