using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Lists the variables that no block uses, each with the diagram that declares it and a check
    /// box, all checked at first; OK returns true and the checked ones are deleted by the caller.
    /// </summary>
    public class DeleteUnusedVariableWindow : Window
    {
        public class VariableCheckItem
        {
            public string Name { get; set; }
            public string DiagramName { get; set; }
            public bool? Checked { get; set; } = true;
        }

        public List<VariableCheckItem> Checkboxes { get; } = new List<VariableCheckItem>();

        private readonly StackPanel listPanel = new StackPanel();

        public DeleteUnusedVariableWindow()
        {
            Title = "Unused variables";
            Width = 450;
            Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(4) };
            ok.Click += (s, e) => DialogResult = true;
            var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 80, Margin = new Thickness(4) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(new ScrollViewer { Content = listPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = panel;
        }

        /// <summary>
        /// Variable name to the diagram that declares it.
        /// </summary>
        public void SetListVars(Dictionary<string, string> vars)
        {
            Checkboxes.Clear();
            listPanel.Children.Clear();
            foreach (var pair in vars)
            {
                var item = new VariableCheckItem { Name = pair.Key, DiagramName = pair.Value };
                Checkboxes.Add(item);
                var check = new CheckBox { Content = $"{pair.Key}  ({pair.Value})", IsChecked = true, Margin = new Thickness(2) };
                check.Checked += (s, e) => item.Checked = true;
                check.Unchecked += (s, e) => item.Checked = false;
                listPanel.Children.Add(check);
            }
        }
    }
}
