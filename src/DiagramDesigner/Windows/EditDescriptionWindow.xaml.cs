/*
 * Lets the user edit the Description of a diagram item or diagram property in a small window. When
 * the window loses activation, it writes the trimmed text back and flags the diagram as changed.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.Models;
using System;
using System.Windows;
using System.Windows.Input;

namespace DiagramDesigner.Windows
{
    public partial class EditDescriptionWindow : Window
    {
        /// <summary>
        /// Callers set this field, ThisProperty, or both before showing the window. If both are
        /// set, Loaded shows the property's text and deactivation writes that same text to both.
        /// </summary>
        public DesignerItem ThisItem = null;
        public DiagramProperty ThisProperty = null;

        public EditDescriptionWindow(int ShowLeft, int ShowTop)
        {
            InitializeComponent();

            Width = 300;
            Height = 150;
            // The caller's position is divided by App.ScaleX and App.ScaleY before it is used as
            // WPF Left and Top.
            Left = ShowLeft / App.ScaleX;
            Top = ShowTop / App.ScaleY;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (ThisItem != null)
            {
                textBox.Text = ThisItem.Description;
                textBox.SelectAll();
                FocusManager.SetFocusedElement(this, textBox);
            }
            if (ThisProperty != null)
            {
                textBox.Text = ThisProperty.Description;
                textBox.SelectAll();
                FocusManager.SetFocusedElement(this, textBox);
            }
        }

        /// <summary>
        /// Losing activation, for example by clicking elsewhere, is the commit path. Any exception
        /// during the write or the close is swallowed.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            try
            {
                if (ThisItem != null)
                {
                    ThisItem.Description = textBox.Text.Trim();
                    App.MainModel.DiagramOnChangedHeader();
                }
                if (ThisProperty != null)
                {
                    ThisProperty.Description = textBox.Text.Trim();
                    App.MainModel.DiagramOnChangedHeader();
                }
                this.Close();
            }
            catch { }
        }

        /// <summary>
        /// This handler writes nothing back; it only closes the window.
        /// </summary>
        private void textBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                try
                {
                    this.Close();
                }
                catch { }
            }
        }
    }
}
