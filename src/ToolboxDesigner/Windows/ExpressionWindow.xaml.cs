/*
 * Hosts an editor dialog for an Expression, backed by an ExpressionViewModel created from the
 * value passed in. On close, the view model's OldValue is written into the Value dependency
 * property, which binds two-way by default, and the main window is activated again. The window's
 * size and position live in the shared Variables.ExpressionWindowRect: Closing stores them and the
 * next Loaded restores them. On the first opening, an 800 by 600 window is centered over the main
 * window.
 */
using MahApps.Metro.Controls;
using System.ComponentModel;
using System.Drawing;
using System;
using System.Windows;
using ToolboxDesigner.Core;
using DiagramDesigner;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.ViewModels;
using System.Diagnostics.Eventing.Reader;
using static ToolboxDesigner.DynamicProperties<string, object>;
using Expression = ToolboxDesigner.Core.Expression;

namespace ToolboxDesigner.Windows
{
    /// <summary>
    /// Логика взаимодействия для ExpressionWindow.xaml
    /// </summary>
    public partial class ExpressionWindow : MetroWindow
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(Expression), typeof(ExpressionWindow),
            new FrameworkPropertyMetadata(default(Expression), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public bool IsDialogResult = false;

        /// <summary>
        /// Becomes true only after base.OnClosed has run, so a caller can tell that closing has
        /// finished.
        /// </summary>
        public bool IsClosed { get; private set; } = false;

        public ExpressionWindow()
        {
            InitializeComponent();
        }

        public ExpressionWindow(Expression value)
        {
            InitializeComponent();

            DataContext = new ExpressionViewModel(value);
        }

        public Expression Value
        {
            get { return (Expression)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Value takes the view model's OldValue whenever the window closes, whichever way it
            // was closed.
            Value = (DataContext as ExpressionViewModel).OldValue;
            Application.Current.MainWindow.Activate();
            base.OnClosed(e);
            IsClosed = true;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Rectangle frmMainRect = App.GetMainWindowRect();

                // An empty saved rect means no size has been stored yet. For example, with the
                // main window at Left 100 and Width 1200, Left becomes 100 + (600 - 400) = 300.
                if (Variables.ExpressionWindowRect.IsEmpty)
                {
                    Width = 800;
                    Height = 600;
                    Left = frmMainRect.Left + ((frmMainRect.Width / 2) - Width / 2);
                    Top = frmMainRect.Top + ((frmMainRect.Height / 2) - Height / 2);
                    // Clamping keeps the dialog from starting at negative coordinates when the
                    // main window is smaller than the dialog or sits near the screen's top-left
                    // corner.
                    if (Left < 0) Left = 0;
                    if (Top < 0) Top = 0;
                }
                else
                {
                    Width = Variables.ExpressionWindowRect.Width;
                    Height = Variables.ExpressionWindowRect.Height;
                    Left = Variables.ExpressionWindowRect.X;
                    Top = Variables.ExpressionWindowRect.Y;
                }
            }
            catch { }
        }

        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // ActualWidth and ActualHeight capture the size after any user resizing. Closing
                // runs before OnClosed, so the rect is saved first, and a failure here does not
                // stop the close.
                Variables.ExpressionWindowRect = new System.Windows.Rect(Left, Top, ActualWidth, ActualHeight);
            }
            catch { }
        }
    }
}
