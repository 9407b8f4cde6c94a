using System;
using System.Windows;
using System.Windows.Controls;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// The remote machines connected for debugging: one is chosen as the default client that the
    /// debug commands go to, and its screen can be opened in the remote screen window.
    /// </summary>
    public class DebugRemoteWindow : Window
    {
        public bool IsClosed { get; private set; } = false;

        private readonly ListBox listClients = new ListBox();
        private readonly TextBlock textDefault = new TextBlock { Margin = new Thickness(4) };

        public DebugRemoteWindow()
        {
            Title = Languages.Properties.Resources.DebugRemote;
            Width = 400;
            Height = 300;
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var butDefault = new Button { Content = "Default", Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            butDefault.Click += ButDefault_Click;
            var butScreen = new Button { Content = "Screen", Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            butScreen.Click += ButScreen_Click;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(butDefault);
            buttons.Children.Add(butScreen);

            var panel = new DockPanel();
            DockPanel.SetDock(textDefault, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(textDefault);
            panel.Children.Add(buttons);
            panel.Children.Add(listClients);
            Content = panel;

            DebugRemoteService.Instance.SessionsChanged += Service_SessionsChanged;
            UpdateList();
        }

        protected override void OnClosed(EventArgs e)
        {
            DebugRemoteService.Instance.SessionsChanged -= Service_SessionsChanged;
            base.OnClosed(e);
            IsClosed = true;
        }

        private void Service_SessionsChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(UpdateList));
        }

        private void UpdateList()
        {
            listClients.ItemsSource = DebugRemoteService.Instance.Sessions;
            textDefault.Text = Settings.Instance.DebugRemoteDefaultClient;
        }

        private void ButDefault_Click(object sender, RoutedEventArgs e)
        {
            if (!(listClients.SelectedItem is DebugRemoteService.DebugRemoteSession session)) return;
            Settings.Instance.DebugRemoteDefaultClient = session.IP;
            Settings.Instance.Save();
            UpdateList();
        }

        private void ButScreen_Click(object sender, RoutedEventArgs e)
        {
            var session = listClients.SelectedItem as DebugRemoteService.DebugRemoteSession ?? DebugRemoteService.Instance.ActiveSession;
            if (session == null) return;
            var model = App.MainModel;
            if (model.DebugRemoteScreenWnd == null || model.DebugRemoteScreenWnd.IsClosed || model.DebugRemoteScreenWnd.ThisIP != session.IP)
            {
                model.DebugRemoteScreenWnd?.Close();
                model.DebugRemoteScreenWnd = new DebugRemoteScreenWindow { ThisIP = session.IP };
            }
            model.DebugRemoteScreenWnd.Show();
            model.DebugRemoteScreenWnd.Activate();
        }
    }
}
