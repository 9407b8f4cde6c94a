using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using EditMyBlocks.XAML;

namespace EditMyBlocks
{
    /// <summary>
    /// The window of the My Blocks editor: the blocks of the package on the left; the selected
    /// block's names, version, properties and code on the right; add, delete and save.
    /// </summary>
    public class EditMyBlocksWindow : Window
    {
        public event EventHandler Saved;

        private readonly ClassData Data;
        private readonly ClassCategory Category;
        private readonly ListBox ListBlocks = new ListBox { DisplayMemberPath = "ToolboxItemSettings.DisplayName" };
        private readonly Grid PanelBlock = new Grid { Margin = new Thickness(8, 0, 0, 0) };
        private readonly DataGrid GridProperties = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true };

        public EditMyBlocksWindow(ClassData data)
        {
            Data = data;
            Category = data.GetCategory();
            Title = (Category?.ToolboxSettings.Caption ?? "") + " - " + System.IO.Path.GetFileName(data.FileName);
            Width = 900;
            Height = 600;

            foreach (var name in new[] { "Name", "Caption", "Type", "Value", "CatalogName", "Tooltip", "EnumVariants", "DefaultValue", "Visible" })
                GridProperties.Columns.Add(new DataGridTextColumn { Header = name, Binding = new Binding(name) });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            buttons.Children.Add(NewButton("Add", OnAdd));
            buttons.Children.Add(NewButton("Delete", OnDelete));
            buttons.Children.Add(NewButton(Languages.Properties.Resources.Save, OnSave));
            buttons.Children.Add(NewButton("Close", (s, e) => Close()));

            BuildBlockPanel();
            PanelBlock.IsEnabled = false;

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(PanelBlock, 1);
            body.Children.Add(ListBlocks);
            body.Children.Add(PanelBlock);

            var root = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(buttons, Dock.Top);
            root.Children.Add(buttons);
            root.Children.Add(body);
            Content = root;

            ListBlocks.SelectionChanged += (s, e) => ShowBlock(ListBlocks.SelectedItem as ClassToolbox);
            FillBlocks(null);
        }

        private static Button NewButton(string caption, RoutedEventHandler click)
        {
            var button = new Button { Content = caption, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += click;
            return button;
        }

        private void BuildBlockPanel()
        {
            string[] captions = { "Internal name", "Name", "Tooltip", "Version" };
            string[] paths = { "InternalName", "DisplayName", "FriendlyName", "Version" };
            PanelBlock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            PanelBlock.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < captions.Length; i++)
            {
                PanelBlock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddToPanel(new TextBlock { Text = captions[i], Margin = new Thickness(0, 2, 8, 2) }, i, 0);
                var text = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
                text.SetBinding(TextBox.TextProperty, new Binding("ToolboxItemSettings." + paths[i]) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                AddToPanel(text, i, 1);
            }

            PanelBlock.RowDefinitions.Add(new RowDefinition());
            PanelBlock.RowDefinitions.Add(new RowDefinition());
            AddToPanel(GridProperties, captions.Length, 0, 2);

            var code = new TextBox
            {
                AcceptsReturn = true,
                AcceptsTab = true,
                FontFamily = new FontFamily("Consolas"),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 8, 0, 0),
            };
            code.SetBinding(TextBox.TextProperty, new Binding(nameof(ClassToolbox.FullCode)) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            AddToPanel(code, captions.Length + 1, 0, 2);
        }

        private void AddToPanel(UIElement element, int row, int column, int columnSpan = 1)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, columnSpan);
            PanelBlock.Children.Add(element);
        }

        private void FillBlocks(ToolboxItemSettings select)
        {
            ListBlocks.Items.Clear();
            if (Category == null)
                return;

            foreach (var toolbox in Category.GetToolbox())
            {
                ListBlocks.Items.Add(toolbox);
                if (toolbox.ToolboxItemSettings == select)
                    ListBlocks.SelectedItem = toolbox;
            }
        }

        private void ShowBlock(ClassToolbox toolbox)
        {
            PanelBlock.DataContext = toolbox;
            PanelBlock.IsEnabled = toolbox != null;
            GridProperties.ItemsSource = null;
            if (toolbox == null)
                return;

            var settings = toolbox.ToolboxItemSettings;
            if (settings.ToolboxItemSettingsProperties == null)
                settings.ToolboxItemSettingsProperties = new ToolboxItemSettingsProperties();
            if (settings.ToolboxItemSettingsProperties.PropertiesCollection == null)
                settings.ToolboxItemSettingsProperties.PropertiesCollection = new PropertiesCollection();
            if (settings.ToolboxItemSettingsProperties.PropertiesCollection.Property == null)
                settings.ToolboxItemSettingsProperties.PropertiesCollection.Property = new List<Property>();
            GridProperties.ItemsSource = settings.ToolboxItemSettingsProperties.PropertiesCollection.Property;
        }

        /// <summary>
        /// A new block with the look of My Blocks, its five connectors and no properties; its
        /// internal name begins with "MyBlock", as the package manager expects of these blocks.
        /// </summary>
        private void OnAdd(object sender, RoutedEventArgs e)
        {
            if (Category == null)
                return;

            var toolbox = new ClassToolbox(Category);
            var settings = toolbox.ToolboxItemSettings;
            settings.InternalName = "MyBlock" + DateTime.Now.Ticks.ToString("x");
            settings.Invisible = "False";
            settings.NoDelete = "False";
            settings.PathStyle = "{StaticResource MyBlockRectangle}";
            settings.PathStyle_DragThumb = "{StaticResource MyBlockRectangle_DragThumb}";
            settings.ImageType = "LeftImage";
            settings.Proportional = "False";
            settings.TextColor = "#FF000000";

            var attributes = toolbox.GetAttributes();
            attributes.DisplayName = "New block";
            attributes.FriendlyName = "";
            attributes.Width = 200;
            attributes.Height = 75;
            attributes.Version = 1;
            toolbox.AddFiveConnection();
            toolbox.FullCode = "";

            Category.AddToolbox(toolbox, false);
            FillBlocks(settings);
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            if (!(ListBlocks.SelectedItem is ClassToolbox toolbox))
                return;

            if (MessageBox.Show(this, string.Format(Languages.Properties.Resources.MessageRemoveBlock, toolbox.ToolboxItemSettings.DisplayName), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            Category.DeleteToolbox(toolbox);
            FillBlocks(null);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            try
            {
                // The code box writes on losing focus; the button click does not take it away.
                (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                GridProperties.CommitEdit(DataGridEditingUnit.Row, true);

                foreach (ClassToolbox toolbox in ListBlocks.Items)
                    toolbox.ChangeNameFunction();

                Data.SaveFile(Data.FileName);
                ListBlocks.Items.Refresh();
                Saved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
