/*
 * Dialog for editing an argument whose size and position persist in
 * Variables.EditArgumentWindowRect. ProcessEditArgumentWindow uses the same slot, so either window
 * opens where the other last closed. Without a saved rect, Loaded replaces the constructor's 450
 * by 360 with a width derived from the main window, the window's MinHeight, and a centered
 * position clamped to non-negative coordinates.
 */
using MahApps.Metro.Controls;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using DiagramDesigner;
using static DiagramDesigner.Models.Globals;
using System.Diagnostics.Eventing.Reader;
using static ToolboxDesigner.DynamicProperties<string, object>;

namespace ToolboxDesigner.Windows
{
    /// <summary>
    /// Логика взаимодействия для RobotEditArgumentWindow.xaml
    /// </summary>
    public partial class RobotEditArgumentWindow : MetroWindow
    {
        public RobotEditArgumentWindow()
        {
            InitializeComponent();
            Width = 450;
            Height = 360;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Rectangle frmMainRect = App.GetMainWindowRect();

                if (Variables.EditArgumentWindowRect.IsEmpty)
                {
                    // Integer division comes first: a main window 1000 wide gives 1000 / 3 = 333,
                    // then 333 * 1.5 = 499.5.
                    Width = frmMainRect.Width / 3 * 1.5;
                    Height = MinHeight;

                    Left = frmMainRect.Left + ((frmMainRect.Width / 2) - Width / 2);
                    Top = frmMainRect.Top + ((frmMainRect.Height / 2) - Height / 2);
                    if (Left < 0) Left = 0;
                    if (Top < 0) Top = 0;
                }
                else
                {
                    Width = Variables.EditArgumentWindowRect.Width;
                    Height = Variables.EditArgumentWindowRect.Height;
                    Left = Variables.EditArgumentWindowRect.X;
                    Top = Variables.EditArgumentWindowRect.Y;
                }
            }
            catch { }
        }

        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Saving the actual size on Closing means the next opening of either argument
                // window restores this size and position; a failure here does not stop the close.
                Variables.EditArgumentWindowRect = new System.Windows.Rect(Left, Top, ActualWidth, ActualHeight);
            }
            catch { }
        }
    }
}
