// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit.Primitives
{
    /// <summary>
    /// Up-down over a nullable value: typed text is parsed into Value with the type's converter in
    /// the current culture (empty text is null, text that does not parse keeps the last value);
    /// Up and Down step the value.
    /// </summary>
    public abstract class UpDownBase<T> : InputBase
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T), typeof(UpDownBase<T>), new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        static readonly TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));

        /// <summary>
        /// Set while Text and Value follow each other, so neither change echoes back.
        /// </summary>
        bool syncing;

        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected abstract T Step(T value, int direction);

        static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var upDown = (UpDownBase<T>)d;
            if (!upDown.syncing) upDown.ShowValue();
        }

        void ShowValue()
        {
            syncing = true;
            Text = converter.ConvertToString(null, CultureInfo.CurrentCulture, Value);
            syncing = false;
        }

        protected override void OnTextChanged(string text)
        {
            if (syncing) return;
            syncing = true;
            try
            {
                Value = (T)converter.ConvertFromString(null, CultureInfo.CurrentCulture, (text ?? "").Trim());
            }
            catch (Exception)
            {
                // The converters throw plain exceptions for text that is not a number or date.
            }
            finally
            {
                syncing = false;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = Step(Value, e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            // Text that did not parse is replaced by the value it left.
            if (!IsKeyboardFocusWithin) ShowValue();
        }
    }
}
