/*
 * Main window that creates the HomeViewModel, restores its saved position, size and state, and
 * fills the recent-projects list. On its first activation it stops the loader splash and, if a
 * password is stored, asks for it and exits the process unless it matches. On closing it lets the
 * model cancel, then saves the window geometry, recent projects and view settings.
 */
namespace DiagramDesigner
{
	using System;
	using System.ComponentModel;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Windows;
	using System.Windows.Interop;
	using DiagramDesigner.ViewModels;

	public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
	{
		private bool IsFirstActivated = true;

		public MainWindow()
		{
			// The main model comes first: the dock panes that HomeView creates with this window
			// read App.MainModel in their constructors.
			DataContext = new HomeViewModel();
			InitializeComponent();
			this.Loaded += MainWindow_Loaded;
			this.Activated += MainWindow_Activated;

			var settings = DiagramDesigner.Infrastructure.Settings.Instance;
			// CorrectRect keeps the saved rectangle usable on the current screens before it is
			// applied.
			Rect position = CorrectRect(settings.WindowPosition);
			Top = position.Top;
			Left = position.Left;
			Width = position.Width;
			Height = position.Height;
			WindowState = settings.WindowState;

			// A null list from settings is treated as empty.
			foreach (string path in DiagramDesigner.Infrastructure.Settings.Instance.LastTenProjects ?? new string[0]) App.MainModel.LastTenProjects.Add(path);
			App.MainModel.WelcomeInitialize();
			App.ThisMainWindow = this;
		}

		/// <summary>
		/// A side shorter than a third of the primary working area is widened to the full working
		/// area. The rectangle is then pushed back inside the virtual screen. Example: with a
		/// 1920x1040 working area and a 1920x1080 virtual screen, width 500 becomes 1920, and X 100
		/// gives Right 2020 &gt; 1920, so X becomes 0.
		/// </summary>
		private Rect CorrectRect(Rect oldrect)
		{
			Rect rect = oldrect;
			var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
			var virtualScreen = System.Windows.Forms.SystemInformation.VirtualScreen;

			if (rect.Width < workingArea.Width / 3) rect.Width = workingArea.Width;
			if (rect.Height < workingArea.Height / 3) rect.Height = workingArea.Height;

			if (rect.X < virtualScreen.Left) rect.X = virtualScreen.Left;
			if (rect.Y < virtualScreen.Top) rect.Y = virtualScreen.Top;
			if (rect.Right > virtualScreen.Width) rect.X = virtualScreen.Width - rect.Width;
			if (rect.Bottom > virtualScreen.Height) rect.Y = virtualScreen.Height - rect.Height;

			if (rect.X < virtualScreen.Left - 5)
			{
				rect.X = workingArea.X;
				rect.Width = workingArea.Width;
			}
			if (rect.Y < virtualScreen.Top - 5)
			{
				rect.Y = workingArea.Y;
				rect.Height = workingArea.Height;
			}
			return rect;
		}

		private void MainWindow_Activated(object sender, EventArgs e)
		{
			// The loader splash is stopped before the password dialog, so the dialog is not hidden
			// behind it. The flag is cleared first, as the window is activated again while the
			// dialog is open.
			if (IsFirstActivated)
			{
				IsFirstActivated = false;
				App.StopSherpaLoader();
				CheckPassword();
			}
		}

		/// <summary>
		/// An empty setting or a failure to read or decrypt it skips the prompt. Otherwise a
		/// cancelled dialog, a non-matching value or any exception ends the process with code 0.
		/// </summary>
		private void CheckPassword()
		{
			string password;
			try
			{
				password = DiagramDesigner.Infrastructure.Settings.Instance.SettingMyData;
				if (Extensions.IsEmpty(password)) return;
				password = ClassSystem.Decrypt(password);
			}
			catch { return; }
			if (Extensions.IsEmpty(password)) return;

			try
			{
				var inputBox = new DiagramDesigner.Windows.InputBoxWindow();
				inputBox.FormCaption = Languages.Properties.Resources.InputPassword;
				inputBox.LabelCaption = Languages.Properties.Resources.InputPasswordLabel;
				inputBox.DefaultValue = "";
				inputBox.IsPassword = true;
				inputBox.Owner = this;
				if (inputBox.ShowDialog() != true)
				{
					Environment.Exit(0);
				}
				if (inputBox.InputValue != password)
				{
					Environment.Exit(0);
				}
			}
			catch
			{
				Environment.Exit(0);
			}
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// The native handle exists only once the window is loaded; App helpers that raise or
			// measure the window rely on it.
			App.MainWindowHandle = new WindowInteropHelper(this).Handle;
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			try
			{
				var model = DataContext as HomeViewModel;
				// SaveBeforeCloseApp returning true cancels the close; without a model the close
				// goes ahead. base.OnClosing runs before the early return, so it sees the final
				// Cancel value.
				e.Cancel = model?.SaveBeforeCloseApp() ?? false;
				base.OnClosing(e);
				if (e.Cancel) return;

				try
				{
					App.MainModel.RegexTesterWnd?.Close();
					App.MainModel.RegexTesterWnd = null;
				}
				catch { }

				DiagramDesigner.Infrastructure.Settings.Instance.WindowPosition = new Rect(Left, Top, Width, Height);
				DiagramDesigner.Infrastructure.Settings.Instance.WindowState = WindowState;
				DiagramDesigner.Infrastructure.Settings.Instance.LastTenProjects = model != null ? model.LastTenProjects.ToArray() : null;
				App.HomeView?.SaveSetting();
				// Save comes last, so every value assigned above, including HomeView's settings,
				// is written.
				DiagramDesigner.Infrastructure.Settings.Instance.Save();
			}
			catch { }
		}
	}
}
