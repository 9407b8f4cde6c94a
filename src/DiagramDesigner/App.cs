/*
 * Application startup, single-instance handling and shared static state for the designer.
 * OnStartup parses the command line and claims a per-session named mutex. A second instance
 * forwards some arguments to the first over a named pipe and exits; the instance holding the mutex
 * listens on that pipe. Startup then sets culture, logging, theme, images, a browser-emulation
 * registry value, the DI container and DPI scale factors; any failure is written to a fallback log
 * file and ends the process with code 1. Pipe messages are decoded and dispatched to MainModel on
 * the UI thread, and static helpers bring the main window forward, tint its title bar by run mode
 * and measure it.
 */
namespace DiagramDesigner
{
	using System;
	using LightInject;
	using System.IO;
	using System.Diagnostics;
	using System.Windows;
	using System.Collections.Generic;
	using System.Xml.Linq;
	using System.Globalization;
    using DiagramDesigner.Models;
    using System.Windows.Controls;
    using DiagramDesigner.ViewModels;
    using Microsoft.Win32;
    using System.Windows.Media.Imaging;
    using System.Threading;
    using MegaLogger;
    using NamedPipeWrapper;
    using System.Linq;
    using System.Collections.ObjectModel;
    using System.Windows.Media;
    using System.Windows.Markup;
    using DiagramDesigner.Controls;
    using Xceed.Wpf.Toolkit.PropertyGrid;

    public partial class App : Application
	{
		public static IServiceContainer Container;

		/// <summary>
		/// Serves both as the mutex name and as the pipe name, so a second instance in the same
		/// session finds the first instance's pipe by the same string.
		/// </summary>
		private static string CurrentMutexPipeServerName = "";
		/// <summary>
		/// Set only when this process created the mutex; keeping it in a static keeps it reachable
		/// for the life of the process, and InitPipeServer starts the pipe server only when it is
		/// non-null.
		/// </summary>
		private static Mutex CurrentMutexPipeServer = null;

		/// <summary>
		/// Filled by ParseCommandLine before the mutex check, so ProcessedCommandLine can decide
		/// whether to forward them to the running instance.
		/// </summary>
		public static bool ArgStart = false;
		public static string ArgBlocksFile = "";
		public static string ArgOpenFile = "";
		public static bool ArgUpdateRemotePackages = false;
		public static bool ArgUpdateAllPackages = false;
		public static string ArgUpdatePackageName = "";

		/// <summary>
		/// Exists only in the instance that owns the mutex; OnExit stops it if it was created.
		/// </summary>
		private static NamedPipeServer<string> InstancePipeServer = null;
		
		public static ObservableCollection<ViewModels.OpenAIItem> ItemsOpenAI { get; set; } = new ObservableCollection<ViewModels.OpenAIItem>();

		public static MegaLogger.Logger cLog = null;
		internal static HomeViewModel MainModel { get; set; } = null;
		internal static ClassPSVerified PSVerified { get; set; } = null;
		internal static ClassBlockVerified BlockVerified { get; set; } = null;
		internal static ClassErrorConst cErrorConst { get; set; } = null;
		internal static ClassOpenAI cOpenAI { get; set; } = null;
        internal static ClassPowerShellControl cPowerShellControl { get; set; } = null;
        public static ClassThemeManager cThemeManager { get; set; } = null;
        public static PropertyGrid ItemPropertyGrid { get; set; } = null;
        public static ClassRobotHelpers cRobotHelpers { get; set; } = null;
        public static ControlExpressionWindow cExpressionWindow { get; set; } = null;
        public static ControlOldSelectorWindow cOldSelectorWindow { get; set; } = null;
        public static TabControlEx DesignersTabControl { get; internal set; } = null;
        public static DiagramDesigner.Views.HomeView HomeView { get; internal set; } = null;
        
		public static ViewModels.FindReplaceViewModel modelFindReplace { get; internal set; } = null;
		public static ToolboxDesigner.Windows.FindReplaceWindow windowFindReplace { get; internal set; } = null;
		public static IntPtr MainWindowHandle { get; internal set; } = IntPtr.Zero;

		public static MainWindow ThisMainWindow { get; internal set; } = null;

		/// <summary>
		/// Title bar brushes chosen by SetMainWindowColorSync for each run mode.
		/// </summary>
		public static SolidColorBrush DefaultBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 017, 158, 218));
        public static SolidColorBrush RunBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 000, 102, 102));
        public static SolidColorBrush DebugBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 102, 102, 000));
        public static SolidColorBrush PauseBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 102, 000, 000));

		public static ConvertToPS.ClassMain ConvertToPS { get; internal set; } = null;
        public static float Scale { get; set; } = 1.0f;
        public static float DpiX { get; set; } = 96;
        public static float DpiY { get; set; } = 96;
        public static float ScaleX { get; set; } = 1.0f;
        public static float ScaleY { get; set; } = 1.0f;

		public static List<Fusion.AssemblyItem> ListAssemblies = null;

		public static BitmapImage ImageProperty = null;
		public static BitmapImage ImageMethod = null;
		public static BitmapImage ImageClass = null;

		/// <summary>
		/// Zero means no loader is running or it failed to start; StopSherpaLoader treats zero as
		/// nothing to stop.
		/// </summary>
		static int SherpaLoaderPID = 0;

		private static bool? _IsDebugMode;
		/// <summary>
		/// Computed once on first read and cached; true when the startup folder path contains
		/// "Visual Studio".
		/// </summary>
		public static bool IsDebugMode
		{
			get
			{
				if (_IsDebugMode == null)
				{
					_IsDebugMode = System.Windows.Forms.Application.StartupPath.Contains("Visual Studio");
				}
				return (bool)_IsDebugMode;
			}
		}
		public List<string> Base64Properties = new List<string>();

		public App() : base()
		{
			// Closing the main window ends the application even if other windows are still open.
			this.ShutdownMode = ShutdownMode.OnMainWindowClose;
		}

		protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Arguments are parsed before the mutex check because a second instance acts on
                // them right away.
                ParseCommandLine(System.Environment.GetCommandLineArgs());

				// Appending the session id gives one instance per Windows session; users in
				// different sessions each get their own mutex and pipe.
				CurrentMutexPipeServerName = "DiagramDesigner" + Process.GetCurrentProcess().SessionId.ToString();
				var mutex = new Mutex(true, CurrentMutexPipeServerName, out bool createdNew);
				// The mutex already exists, so another instance runs here. ProcessedCommandLine
				// may forward arguments and exit; if it returns, this process starts anyway but
				// without a pipe server.
				if (!createdNew)
				{
					ProcessedCommandLine();
					CurrentMutexPipeServer = null;
				}
				else
				{
					CurrentMutexPipeServer = mutex;
				}

				System.Windows.Forms.Application.EnableVisualStyles();
				System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

				// Startup order matters: the handlers are attached before the logger exists, which
				// is why the dispatcher handler falls back to AddInnerLog while cLog is null.
				AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnAppDomainUnhandledException);
				this.Dispatcher.UnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);

				//Language
				var lang = DiagramDesigner.Infrastructure.Settings.Instance.Language;
				// Culture is set both as the default for new threads and on the current thread,
				// which already exists and does not pick up the defaults.
				CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(lang);
				CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(lang);
				System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(lang);
				System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);

				//Auto language for dynamic windows
				FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

				// The logger is created before InitLog and before any code that writes to cLog.
				cLog = MegaLogger.Logger.InitializeDates(MainHelpers.Paths.PathDesignerLog, "", 20000000, 7);

				// The loader process is killed later, by StopSherpaLoader on the main window's
				// first activation.
				SherpaLoaderPID = StartSherpaLoader();

				// The theme manager is created before the images below, because their URIs come
				// from it; the null checks keep existing instances if these fields were already
				// set.
				if (cThemeManager == null) cThemeManager = new ClassThemeManager(DiagramDesigner.Infrastructure.Settings.Instance.IsDarkTheme);
				if (cRobotHelpers == null) cRobotHelpers = new ClassRobotHelpers();
				if (cExpressionWindow == null) cExpressionWindow = new ControlExpressionWindow();
				if (cOldSelectorWindow == null) cOldSelectorWindow = new ControlOldSelectorWindow();

                if (DiagramDesigner.Infrastructure.Settings.Instance.IsDarkTheme)
                {
                    MahApps.Metro.ThemeManager.ChangeAppTheme(System.Windows.Application.Current, "BaseDark");
                    Fluent.ThemeManager.ChangeAppTheme(System.Windows.Application.Current, "BaseDark");
                }

                ImageProperty = new BitmapImage(new Uri(cThemeManager.ImgPropertyUri));
                ImageMethod = new BitmapImage(new Uri(cThemeManager.ImgMethodUri));
                ImageClass = new BitmapImage(new Uri(cThemeManager.ImgClassUri));

                // Writes a DWORD named after this executable under the IE browser emulation key;
                // any failure, such as the key not existing, is ignored.
                try
                {
                    string filename = System.IO.Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", true))
                    {
                        key.SetValue(filename, (int)0x2AF9, RegistryValueKind.DWord);
                    }
                }
                catch { }

                base.OnStartup(e);

                InitLog();
                InitPipeServer();

				ConfigureContainer();

				InitPath();

				// A scaling factor of 0 is treated as 1. When the factor is exactly 1, each axis
				// falls back to DPI/96: at 144 DPI ScaleX becomes 1.5. A factor of 1.25 is kept on
				// both axes whatever the DPI.
				Scale = ClassSystem.getScalingFactor();
				if (Scale == 0) Scale = 1;
				ClassSystem.GetDpi(out uint dpiX, out uint dpiY);
				DpiX = dpiX;
                DpiY = dpiY;
                ScaleX = Scale;
                ScaleY = Scale;
                if (ScaleX == 1) ScaleX = DpiX / 96.0f;
                if (ScaleY == 1) ScaleY = DpiY / 96.0f;

                AutoDesigner.AutoDesignerHelpers.InitializeBlockPrototypes();
            }
            catch (Exception ex)
            {
                // Any startup failure is written to the fallback file log, because cLog may not
                // exist yet, and the process ends with exit code 1.
                App.AddInnerLog(@ex);
				Environment.Exit(1);
            }
        }

		/// <summary>
		/// Joins the message, the inner exception message and the stack trace with " : ", leaving
		/// out parts that are null.
		/// </summary>
		private static void AddInnerLog(Exception ex)
		{
			string text = ex.Message;
			if (ex.InnerException != null) text += " : " + ex.InnerException.Message;
			if (ex.StackTrace != null) text += " : " + ex.StackTrace;
			AddInnerLog(text);
		}
		
		/// <summary>
		/// Fallback log in the roaming AppData folder that works without cLog; each line is
		/// prefixed with the current time, and write errors are swallowed.
		/// </summary>
		private static void AddInnerLog(string text)
        {
            try
            {
				string filename = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"Sherpa RPA Data", @"InnerLog.log");
				System.IO.File.AppendAllText(filename, DateTime.Now.ToString() + ": " + text + Environment.NewLine);
			}
			catch { }
		}

		/// <summary>
		/// Element 0 is the executable path and is dropped. Flags match case-insensitively;
		/// -updatepackage and -blocks take the next token as their value. The first other token
		/// becomes ArgOpenFile if it is an existing file, and parsing stops there either way. For
		/// "exe -start -blocks A.xml C:\x.sherpa" this gives ArgStart, ArgBlocksFile "a.xml" and
		/// ArgOpenFile "C:\x.sherpa".
		/// </summary>
		private void ParseCommandLine(string[] args)
		{
			try
			{
				var lst = new List<string>();
				lst.AddRange(args);
				lst.RemoveAt(0);
				while (lst.Count > 0)
				{
					var curToken = lst[0];
					var s = lst[0].ToLower();
					lst.RemoveAt(0);
					if (s == "-start")
					{
						ArgStart = true;
					}
					else if (s == "-updateremotepackages")
					{
						ArgUpdateRemotePackages = true;
					}
					else if (s == "-updateallpackages")
					{
						ArgUpdateAllPackages = true;
					}
					else if ((s == "-updatepackage") && (lst.Count > 0))
					{
						var x = lst[0];
						lst.RemoveAt(0);
						ArgUpdatePackageName = x;
					}
					else if ((s == "-blocks") && (lst.Count > 0))
					{
						var x = lst[0];
						lst.RemoveAt(0);
						ArgBlocksFile = x.ToLower().Trim();
					}
					else
					{
						// A valued flag with nothing after it also ends up here and stops parsing.
						if (File.Exists(curToken))
						{
							ArgOpenFile = curToken;
						}
						break;
					}
				}
			}
			catch { }
		}
		/// <summary>
		/// Runs only in a second instance. -start exits at once; a blocks file is always forwarded
		/// before exiting; an open file is forwarded and the process exits unless its extension is
		/// .sherpa, in which case this instance keeps starting.
		/// </summary>
		private void ProcessedCommandLine()
		{
			if (ArgStart)
			{
				Environment.Exit(0);
			}
			if (!string.IsNullOrEmpty(ArgBlocksFile))
			{
				SendCommandDiagramDesigner("ArgBlocksFile", ArgBlocksFile);
				Environment.Exit(0);
			}
			if (!string.IsNullOrEmpty(ArgOpenFile))
			{
				var ext = System.IO.Path.GetExtension(ArgOpenFile).ToLower();
				if (ext != ".sherpa")
				{
					SendCommandDiagramDesigner("ArgOpenFile", ArgOpenFile);
					Environment.Exit(0);
				}
			}
		}
		/// <summary>
		/// The product is truncated to int before being returned: 10.7 at Scale 1.5 gives 16.05,
		/// returned as 16.
		/// </summary>
		public float _scale(float v)
		{
			return (int)(v * Scale);
		}
		public int _scale(int v)
		{
			return (int)(v * Scale);
		}
		/// <summary>
		/// Starts SherpaLoader.exe from the designer folder with quoted language, product name,
		/// colours and font size from settings. It returns the process id, or 0 if anything fails.
		/// </summary>
		private int StartSherpaLoader()
		{
			try
			{
				var filename = Path.Combine(MainHelpers.Paths.PathDesigner, "SherpaLoader.exe");
				var startInfo = new ProcessStartInfo();
                startInfo.FileName = filename;
                startInfo.Arguments = string.Format("-language \"{0}\" -productname \"{1}\" -backcolor \"{2}\" -forecolor \"{3}\" -fontsize \"{4}\"",
                    Infrastructure.Settings.Instance.Language,
                    Infrastructure.Settings.Instance.ProductName,
                    Infrastructure.Settings.Instance.LoaderBackColor,
                    Infrastructure.Settings.Instance.LoaderForeColor,
                    Infrastructure.Settings.Instance.LoaderFontSize
                    );
				var p = Process.Start(startInfo);
                return p.Id;
            }
            catch { return 0; }
		}

		/// <summary>
		/// First tries to kill the process by its saved id. If that throws, the id is still
		/// non-zero, so every process named SherpaLoader is killed instead. The id is reset to 0 at
		/// the end in all cases, so later calls do nothing.
		/// </summary>
		public static void StopSherpaLoader()
		{
			if (SherpaLoaderPID == 0) return;
			if (SherpaLoaderPID > 0)
			{
				try
				{
					Process p = Process.GetProcessById(SherpaLoaderPID);
					p.Kill();
					SherpaLoaderPID = 0;
				}
				catch { }
			}
			if (SherpaLoaderPID > 0)
			{
				try
				{
					foreach (Process p in Process.GetProcessesByName("SherpaLoader"))
					{
						p.Kill();
					}
					SherpaLoaderPID = 0;
				}
				catch { }
			}

			SherpaLoaderPID = 0;
		}

		private static void InitPath()
		{
			try
			{
				System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ProcessAgent"));
			}
			catch { }
		}

		/// <summary>
		/// Message format is Base64(command) + "|" + Base64(param), which ProcessedClientMessage
		/// splits and decodes. The client waits up to 1000 ms to connect, and any failure is
		/// swallowed, so the caller exits regardless.
		/// </summary>
		private void SendCommandDiagramDesigner(string command, string param)
		{
			try
			{
				string s = ClassSystem.ToBase64(command) + "|" + ClassSystem.ToBase64(param);

				var client = new NamedPipeClient<string>(CurrentMutexPipeServerName, ".");
				client.Start();
				client.WaitForConnection(1000);
				client.PushMessage(s);
				Thread.Sleep(2000); // give the client some time to send the message
				client.Stop();
			}
			catch { }
		}

		/// <summary>
		/// Only the mutex owner listens; the pipe name matches the one a second instance connects
		/// to in SendCommandDiagramDesigner.
		/// </summary>
		private void InitPipeServer()
		{
			try
			{
				if (CurrentMutexPipeServer != null)
				{
					InstancePipeServer = new NamedPipeServer<string>(CurrentMutexPipeServerName);
					InstancePipeServer.ClientMessage += InstancePipeServer_ClientMessage;
					InstancePipeServer.Start();
				}
			}
			catch { }
		}

		private static void InstancePipeServer_ClientMessage(NamedPipeConnection<string, string> connection, string message)
		{
			try
			{
				// Work is queued to the UI dispatcher, so the MainModel calls in
				// ProcessedClientMessage run on the UI thread and this handler returns without
				// waiting.
				App.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					ProcessedClientMessage(connection, message);
				}));
			}
			catch { }
		}
		/// <summary>
		/// A message with no "|" yields an empty parameter. Known commands bring the window forward
		/// and then pass the parameter to MainModel; any other command is only logged, and decoding
		/// or handler errors are swallowed.
		/// </summary>
		private static void ProcessedClientMessage(NamedPipeConnection<string, string> connection, string message)
        {
            try
            {
				string[] ss = message.Split('|');
				string command = ClassSystem.FromBase64(ss[0]);
				string param = ss.Length >= 2 ? ClassSystem.FromBase64(ss[1]) : "";
				App.cLog.Log(command + " => " + param);
				if (command == "ArgOpenFile")
				{
					ToForeground();
					App.MainModel.ArgOpenFileProcessed(param, true);
				}
				else if (command == "ArgBlocksFile")
				{
					ToForeground();
					App.MainModel.ArgBlocksFileProcessed(param);
				}
				else if (command == "AddBlocks")
				{
					ToForeground();
					App.MainModel.AddBlocks(param);
				}
			}
			catch { }
		}

		public static void MinimizedMainWindow()
		{
			try
			{
				App.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
			}
			catch { }
		}
		/// <summary>
		/// Does nothing unless the window is minimized; otherwise it restores it, raises it by its
		/// native handle and activates it.
		/// </summary>
		private static void RevertMainWindowFromMinimized()
		{
			try
			{
				if (App.Current.MainWindow.WindowState == System.Windows.WindowState.Minimized)
				{
					App.Current.MainWindow.WindowState = System.Windows.WindowState.Normal;
					ClassWin32.BringToFront(MainWindowHandle);
					App.Current.MainWindow.Activate();
				}
			}
			catch { }
		}

		public static void BringToFront()
		{
			try
			{
				// Uses MainWindowHandle, which stays IntPtr.Zero until the main window's Loaded
				// event sets it.
				ClassWin32.BringToFront(MainWindowHandle);
				App.Current.MainWindow.Activate();
			}
			catch { }
		}
		/// <summary>
		/// Compares the native foreground window with the main handle on the UI thread; because
		/// ToForeground queues its own work, the restore runs in a second dispatcher pass.
		/// </summary>
		public static void ToForegroundAsNotSet()
		{
			try
			{
				App.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					if ((IntPtr)ClassWin32.GetForegroundWindow() != MainWindowHandle)
					{
						ToForeground();
					}
				}));
			}
			catch { }
		}

		/// <summary>
		/// Queued with BeginInvoke, so it can be called from any thread and returns before the
		/// window moves.
		/// </summary>
		public static void ToForeground()
		{
			try
			{
				App.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					if (App.Current.MainWindow is Window mainwnd)
					{
						if (mainwnd.Visibility != System.Windows.Visibility.Visible)
						{
							RevertMainWindowFromMinimized();
						}
						if (mainwnd.WindowState == System.Windows.WindowState.Minimized)
						{
							mainwnd.WindowState = System.Windows.WindowState.Normal;
						}
						mainwnd.Activate();
						// Flipping Topmost twice ends on its original value; the short change
						// pushes the window up the z-order.
						mainwnd.Topmost = !mainwnd.Topmost;
						mainwnd.Topmost = !mainwnd.Topmost;
						mainwnd.Focus();
					}
				}));
			}
			catch { }
		}
		void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// Every UI-thread exception is logged and marked handled, so the app keeps running.
			if (cLog != null) cLog.Error(e.Exception?.ToString());
			else AddInnerLog(e.Exception?.ToString());
			e.Handled = true;
		}
		/// <summary>
		/// Shows the exception serialized as JSON in a message box and then logs the same text
		/// through cLog.
		/// </summary>
		void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject == null)
			{
				System.Windows.MessageBox.Show(Languages.Properties.Resources.UnhandledException + "\r\nException object == null",
					"Unhanded exception.", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
			}
			else
			{
				var str = Newtonsoft.Json.JsonConvert.SerializeObject(e.ExceptionObject);
				System.Windows.MessageBox.Show(Languages.Properties.Resources.UnhandledException + "\r\n" + str,
					"Unhanded exception.", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
				cLog.Error(str);
			}
		}

		/// <summary>
		/// The servers are stopped in sequence inside one try block; an exception in one step skips
		/// the remaining steps, including base.OnExit.
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			try
			{
				cLog.Information("Close App");
				Server.TcpServer.Instance.Stop(false);
				Server.TcpServer.Instance.CloseClient();
				InstancePipeServer?.Stop();
				DebugRemoteService.Instance.ServerStop();
				Server.TcpServerSelector.Instance.Stop();
				Server.TcpServerSelector.Instance.CloseClient();
				base.OnExit(e);
			}
			catch { }
		}

		private void InitLog()
		{
			cLog.Information("Start App");
			cLog.Information($"ComputerInfo: {MainHelpers.ClassGlobal.ComputerInfo}");
		}

		private void ConfigureContainer()
		{
			Container = new ServiceContainer();
			// PerContainerLifetime makes the container hand out a single PaletteService instance
			// for every resolve.
			Container.Register<Services.IPaletteService, Services.PaletteService>(new PerContainerLifetime());
		}

		/// <summary>
		/// Invoke is synchronous at Background priority, so it returns only after queued work of
		/// higher priority, such as layout, rendering and input, has run.
		/// </summary>
		public static void DoEvents()
		{
			Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(
					() => { }
					)
				);
		}

		/// <summary>
		/// When maximized, the screen working area is converted to device-independent units with
		/// origin 0,0: a 2880x1560 area at ScaleX/ScaleY 1.5 gives 1920x1040. Otherwise it returns
		/// the window's own Left, Top, Width and Height, truncated to int.
		/// </summary>
		internal static System.Drawing.Rectangle GetMainWindowRect()
		{
			if (App.Current.MainWindow.WindowState == System.Windows.WindowState.Maximized)
			{
                var screen = System.Windows.Forms.Screen.FromHandle(App.MainWindowHandle);
                var workingArea = screen.WorkingArea;
                return new System.Drawing.Rectangle(0, 0, (int)(workingArea.Width / App.ScaleX), (int)(workingArea.Height / App.ScaleY));
            }
			else
			{
				System.Drawing.Rectangle rc = new System.Drawing.Rectangle((int)App.Current.MainWindow.Left, (int)App.Current.MainWindow.Top, (int)App.Current.MainWindow.Width, (int)App.Current.MainWindow.Height);
				return rc;
			}
		}

		internal static System.Drawing.Rectangle GetDesignersTabControlRect()
		{
			// The origin comes from PointToScreen, while the size is the control's ActualWidth and
			// ActualHeight.
			var origin = DesignersTabControl.PointToScreen(new System.Windows.Point(0.0, 0.0));
			var rect = new System.Drawing.Rectangle((int)origin.X, (int)origin.Y, (int)DesignersTabControl.ActualWidth, (int)DesignersTabControl.ActualHeight);
			return rect;
		}

		/// <summary>
		/// Runs the update synchronously on the UI thread at Render priority, so it can be called
		/// from any thread.
		/// </summary>
		internal static void SetMainWindowColor(Models.CurrentRunMode currentRunMode)
        {
			App.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
			{
				SetMainWindowColorSync(currentRunMode);

			}));
        }
		/// <summary>
		/// CR_RUN uses RunBrush; the debug and step modes use DebugBrush; CR_PAUSED uses
		/// PauseBrush; every other mode gets DefaultBrush. Any exception is swallowed, so the call
		/// is harmless before ThisMainWindow is set.
		/// </summary>
		private static void SetMainWindowColorSync(Models.CurrentRunMode currentRunMode)
		{
			try
			{
				if (currentRunMode == Models.CurrentRunMode.CR_RUN)
				{
					App.ThisMainWindow.WindowTitleBrush = App.RunBrush;
				}
				else if (currentRunMode is Models.CurrentRunMode.CR_RUNDEBUG or Models.CurrentRunMode.CR_RUNSTEPINTO or Models.CurrentRunMode.CR_RUNSTEPOVER)
				{
					App.ThisMainWindow.WindowTitleBrush = App.DebugBrush;
                }
				else if(currentRunMode is Models.CurrentRunMode.CR_PAUSED)
				{
					App.ThisMainWindow.WindowTitleBrush = App.PauseBrush;

				}
				else
				{
					App.ThisMainWindow.WindowTitleBrush = App.DefaultBrush;
				}
			}
			catch { }
		}
	}

}
