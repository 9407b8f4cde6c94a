// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A button with an arrow that opens DropDownContent in a popup (template in
    /// Themes/Generic.xaml). Here the button itself opens the popup too.
    /// </summary>
    public class DropDownButton : ContentControl
    {
        public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register("DropDownContent", typeof(object), typeof(DropDownButton));
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(DropDownButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static DropDownButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownButton), new FrameworkPropertyMetadata(typeof(DropDownButton)));
        }

        public object DropDownContent
        {
            get { return GetValue(DropDownContentProperty); }
            set { SetValue(DropDownContentProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_ActionButton") is ButtonBase button)
            {
                button.Click += (sender, e) =>
                {
                    e.Handled = true;
                    OnActionClick();
                };
            }
        }

        protected virtual void OnActionClick()
        {
            IsOpen = !IsOpen;
        }
    }

    /// <summary>
    /// A drop-down button whose button part raises Click instead of opening the popup.
    /// </summary>
    public class SplitButton : DropDownButton
    {
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SplitButton));

        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        protected override void OnActionClick()
        {
            RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        }
    }
}
