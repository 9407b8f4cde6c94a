using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner
{
    /// <summary>
    /// Help / About: the product name, version and copyright of this program.
    /// </summary>
    public class AboutBox : Window
    {
        public AboutBox()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
            Title = Infrastructure.Settings.Instance.ProductName;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = Infrastructure.Settings.Instance.ProductName, FontWeight = FontWeights.Bold, FontSize = 16 });
            panel.Children.Add(new TextBlock { Text = System.Windows.Forms.Application.ProductVersion, Margin = new Thickness(0, 4, 0, 0) });
            panel.Children.Add(new TextBlock { Text = copyright, Margin = new Thickness(0, 4, 0, 0) });
            var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, Width = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (s, e) => Close();
            panel.Children.Add(ok);
            Content = panel;
        }
    }
}
