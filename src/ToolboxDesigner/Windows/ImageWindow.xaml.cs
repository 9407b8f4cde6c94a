/*
 * Hosts an editor dialog for an ImageType, backed by an ImageViewModel built from the value and
 * the project's file. At construction it records the ID of the block selected in the current tab.
 * On close it writes the view model's OldValue into the two-way Value property and reactivates the
 * main window. Unlike the expression and argument windows, it saves no position and opens at 800
 * by 600, centered over the main window and clamped to non-negative coordinates.
 */
using MahApps.Metro.Controls;
using System.Drawing;
using System;
using System.Windows;
using ToolboxDesigner.Core;
using DiagramDesigner;
using DiagramDesigner.Functionality;
using DiagramDesigner.ViewModels;

namespace ToolboxDesigner.Windows
{
    /// <summary>
    /// Логика взаимодействия для ImageWindow.xaml
    /// </summary>
    public partial class ImageWindow : MetroWindow
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(ImageType), typeof(ImageWindow),
            new FrameworkPropertyMetadata(default(ImageType), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool IsClosed { get; private set; } = false;
        private DesignerItem selectedBlock;
        public string ID { get; }
        public ImageWindow()
        {
            InitializeComponent();
        }

        public ImageWindow(ImageType value)
        {
            InitializeComponent();
            DataContext = new ImageViewModel(value, App.MainModel.Project.ProjectFile);

            try
            {
                selectedBlock = App.MainModel.CurrentTabItem.Content.SelectedBlock;
                // If any step of this lookup throws, the exception is swallowed and ID stays null,
                // since a get-only property can be set only in the constructor.
                ID = selectedBlock.ID.ToString();
            }
            catch { }
        }

        public ImageType Value
        {
            get { return (ImageType)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            Value = (DataContext as ImageViewModel).OldValue;
            Application.Current.MainWindow.Activate();
            base.OnClosed(e);
            IsClosed = true;
        }

        public void SetImageScreenThumb(string filename)
        {
            var dataContext = DataContext as ImageViewModel;

            // Does nothing when DataContext is not an ImageViewModel, as after the parameterless
            // constructor.
            if (dataContext != null)
            {
                dataContext.SetImageScreenThumb(filename);
            }
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Rectangle frmMainRect = App.GetMainWindowRect();

                Width = 800;
                Height = 600;
                Left = frmMainRect.Left + ((frmMainRect.Width / 2) - Width / 2);
                Top = frmMainRect.Top + ((frmMainRect.Height / 2) - Height / 2);
                if (Left < 0) Left = 0;
                if (Top < 0) Top = 0;
            }
            catch { }
        }
    }
}
