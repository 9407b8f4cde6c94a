/*
 * Starts the executable at Paths.FileRobot with arguments pointing it at a loopback TCP server run
 * by this class, and exchanges XML messages with that process. The port starts at a fixed base
 * plus the session ID and increases until this process newly creates a global mutex named after
 * it. Start first checks a per-session mutex for an already running agent, then listens, accepts
 * one connection and makes sure the client process is running. ProcessClient reads messages and
 * applies them on the UI thread while Consuming writes queued messages back. Stop kills the client
 * process, closes the listener and completes the queue, and the process's Exited event also calls
 * Stop.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using DiagramDesigner;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using Fluent;
using Languages.Properties;
using MainHelpers;
using ToolboxDesigner.Windows;

namespace Server
{
	public class TcpServerSelector
	{
		#region Fields
		private readonly IPAddress Adress;
		private readonly int port;

		/// <summary>
		/// TcpClient - объект ожидающий прослушиваемый сервер в ожидании поступления запроса на соединение с клиента - запущенного приложения.
		/// </summary>
		private TcpClient tcpClient;

		/// <summary>
		/// Читается данный класс процессом при попытки создать экземпляр данного класса.
		/// </summary>
		private Mutex thisMutex;

		/// <summary>
		/// Приложение подключаемое с сервером.
		/// </summary>
		private Process clientApp;

		/// <summary>
		/// Прослушиватель запросов и связка с клиентом.
		/// </summary>
		private TcpListener listener;

		/// <summary>
		/// Task running Consuming for the current connection; Stop closes tcpClient after it
		/// completes.
		/// </summary>
		private Task worker;

		/// <summary>
		/// The constructor, including the port scan and process setup, runs once on the first read
		/// of Instance.
		/// </summary>
		private static readonly Lazy<TcpServerSelector> server = new Lazy<TcpServerSelector>(() => new TcpServerSelector());
		#endregion

		#region Properties
		public static TcpServerSelector Instance => server.Value;

		public bool ActiveListener { get; private set; } = false;

		public bool ActiveClient { get; private set; } = false;
		#endregion

		/// <summary>
		/// Свойство с сообщениями, которые необходимо отправить клиенту - запущенному приложению.
		/// </summary>
		private BlockingCollection<XElement> queue = new BlockingCollection<XElement>();
		/// <summary>
		/// Port example: in session 2 the first candidate is 28937; if its global mutex already
		/// exists or creating it throws, 28938 is tried. The mutex stays held in thisMutex.
		/// </summary>
		private TcpServerSelector()
		{
			Adress = IPAddress.Loopback;
			port = 28935 + Process.GetCurrentProcess().SessionId;
			var mutexSecurity = new MutexSecurity();
			mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));

			while (true)
			{
				try
				{

					thisMutex = new Mutex(true, string.Format("Global\\ProcessAgentPort{0}", port), out var isNewerProccess, mutexSecurity);
					if (isNewerProccess)
						break;
				}
				catch
				{

				}
				port++;
			}
			listener = new TcpListener(Adress, port);
			// The process is only configured here. Start launches it with the loopback address and
			// the chosen port, so the client connects back to this listener.
			clientApp = new Process
			{
				StartInfo = new ProcessStartInfo(Paths.FileRobot, string.Format("-connect 127.0.0.1 -port {0} -selector", port))
				{
					UseShellExecute = true
				},
				EnableRaisingEvents = true
			};

			// EnableRaisingEvents above is required for this event to fire. When the client
			// process exits, the server stops and the application is brought to the front.
			clientApp.Exited += (e, o) =>
			{
				try
				{
					Stop();
					App.ToForeground();
				}
				catch
				{

				}
			};
		}

		/// <summary>
		/// Returns false if any active TCP connection uses the port locally, or if the query fails.
		/// </summary>
		private bool PortAvailable(int port)
		{
			try
			{
				var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
				var tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

				foreach (var endPoint in tcpConnInfoArray)
				{
					if (endPoint.LocalEndPoint.Port == port)
					{
						return false;
					}
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Запуск сервера, который становится в положение прослушивания запроса на соединение с клиента. 
		/// </summary>
		public bool Start()
		{
			// If the user declines to replace a running agent, nothing starts and false is
			// returned.
			if (VerifyAlreadyRunnedProcessAgent())
			{
				return false;
			}

			if (!ActiveListener)
			{
				// A queue completed by Stop rejects Add, so it is replaced before a new connection
				// is served.
				if (queue.IsAddingCompleted)
					queue = new BlockingCollection<XElement>();

				listener.Start();
				ActiveListener = true;

				try
				{
					// Accepts one client; ProcessClient runs on a long-running thread only when
					// the accept succeeded.
					listener.AcceptTcpClientAsync().ContinueWith(
						client =>
						{
							if (client.IsCompleted && client.Status == TaskStatus.RanToCompletion)
							{
								Task.Factory.StartNew(
									action: () => ProcessClient(client.Result),
									cancellationToken: CancellationToken.None,
									creationOptions: TaskCreationOptions.LongRunning,
									scheduler: TaskScheduler.Default);
							}
						});
				}
				catch (Exception)
				{
					Stop();
					return false;
				}

				try
				{
					// HasExited throws InvalidOperationException on a Process that was never
					// started, so the first Start launches the client in the catch below. Later
					// calls relaunch it only after it has exited.
					if (clientApp.HasExited)
						clientApp.Start();
					return true;
				}
				catch (InvalidOperationException)
				{
					try
					{
						clientApp.Start();
						return true;
					}
					catch (Win32Exception)
					{
						Stop();
						return false;
					}
				}
			}

			return true;

		}

		/// <summary>
		/// Returns true only when the user refuses to end an existing agent. A named mutex for this
		/// session and mode that already exists means another holder is present. On Yes, each
		/// process of that name in the same session whose main module path equals Paths.FileRobot
		/// is killed. The mutex is released before returning false, and any exception also yields
		/// false.
		/// </summary>
		private bool VerifyAlreadyRunnedProcessAgent()
		{
			try
			{
				var mode = "Selector";
				var sessionId = Process.GetCurrentProcess().SessionId;
				var mutexName = $"ProcessAgent{sessionId}ModeConnectDesigner{mode}";
				var robotPath = Paths.FileRobot;
				Mutex mutex;
				mutex = new Mutex(true, mutexName, out var isNewer);
				if (!isNewer)
				{
					var result = MessageBox.Show(Resources.AlreadyRunnedText, Resources.AlreadyRunnedCaption, MessageBoxButton.YesNo, MessageBoxImage.Question);
					if (result != MessageBoxResult.Yes)
						return true;

					var processes = Process
						.GetProcessesByName("ProcessAgent");
					foreach (var process in processes)
					{
						if (process.SessionId != sessionId)
							continue;
						if (process.MainModule.FileName != robotPath)
							continue;
						try
						{
							process.Kill();
						}
						catch
						{

						}
					}
				}

				mutex.Close();
				mutex.Dispose();

				return false;
			}
			catch
			{
				return false;
			}
		}

		public void Stop()
		{
			try
			{
				listener.Stop();
				// Killing the client process happens before the flags and queue are reset; its
				// Exited handler calls Stop again.
				CloseProcessAgent();

				ActiveClient = false;
				ActiveListener = false;
				queue.CompleteAdding();

				worker?.ContinueWith(client =>
				{
					if (client.IsCompleted && client.Status == TaskStatus.RanToCompletion)
					{
						tcpClient?.Close();
					}
				});
			}
			catch
			{

			}
		}

		/// <summary>
		/// GetProcessById throws if the client was never started or has already exited, and that
		/// exception is swallowed.
		/// </summary>
		private void CloseProcessAgent()
		{
			try
			{
				if (clientApp == null)
					return;
				var process = Process.GetProcessById(clientApp.Id);
				if (process != null)
				{
					process.Kill();
				}
			}
			catch
			{

			}
		}

		/// <summary>
		/// Asks the client's main window to close instead of killing the process.
		/// </summary>
		public void CloseClient()
		{
			try
			{
				clientApp.CloseMainWindow();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Метод процесса соединения с проработкой клиента.
		/// </summary>
		/// <param name="_client"></param>
		private void ProcessClient(object _client)
		{
			try
			{
				tcpClient = _client as TcpClient;
				// The listener stops so that only this client is served until Start runs again.
				listener.Stop();
				ActiveListener = false;
				ActiveClient = true;

				var cancelTokenSource = new CancellationTokenSource();
				var token = cancelTokenSource.Token;
				worker = Task.Run((Func<Task>)(async () => await Consuming(token)));
				string responder = null;
				byte[] buffer = new byte[96000];
				// The decoder carries partial UTF-8 sequences across reads, and chars is sized for
				// the largest output of one full buffer.
				var decoder = Encoding.UTF8.GetDecoder();
				var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
				var jsonStringBuilder = new StringBuilder();
				var stream = tcpClient.GetStream();
				try
				{
					int i;
					while ((i = stream.Read(buffer, 0, buffer.Length)) != 0)
					{
						var charCount = decoder.GetChars(buffer, 0, i, chars, 0);
						responder = new string(chars, 0, charCount);
						jsonStringBuilder.Append(responder);

						// Each complete message IsXML yields is handled synchronously on the UI
						// thread before the next read.
						while (jsonStringBuilder.IsXML(out var xml))
							App.Current.Dispatcher.Invoke(new Action(() => ProcessedMessage(xml)));
					}
				}
				catch (ObjectDisposedException)
				{
					// Disposed or failed streams end the connection without restarting the
					// listener.
					cancelTokenSource.Cancel();
					return;
				}
				catch (System.IO.IOException)
				{
					cancelTokenSource.Cancel();
					return;
				}
				catch (Exception)
				{
				}
				// Reached when the client closes the connection normally or on other errors: it
				// cleans up and listens again.
				ActiveClient = false;
				tcpClient.Close();
				stream.Close();
				cancelTokenSource.Cancel();

				// Discards cached process information before Start checks HasExited and decides
				// whether to relaunch the client.
				clientApp.Refresh();
				Start();
			}
			catch
			{

			}
		}

		/// <summary>
		/// Blocks on the queue until a message arrives, the queue is completed and empty, or the
		/// token is cancelled. A write failure ends the loop and is swallowed.
		/// </summary>
		private async Task Consuming(CancellationToken token)
		{
			try
			{
				foreach (var message in queue.GetConsumingEnumerable(token))
				{
					try
					{

						await WriteMessage(message);

					}
					catch (Exception)
					{
						throw;
					}
				}
			}
			catch (Exception)
			{

			}
		}

		private async Task WriteMessage(XElement xml)
		{
			if (tcpClient != null)
			{
				var stream = tcpClient.GetStream();
				if (stream.CanWrite)
				{
					var sendBytes = xml.ToByteArray(true);
					await stream.WriteAsync(sendBytes, 0, sendBytes.Length);
					await stream.FlushAsync();
				}
				else
				{
					tcpClient.Close();
					stream.Close();
				}
			}
		}
		/// <summary>
		/// Runs on the UI thread and dispatches by the parsed object's type. A State stops the
		/// server and the client first. It then applies variables and logs, sets a selector
		/// verification result (nonzero means true) on the SelectorWindow or OldSelectorWindow with
		/// a matching ID, and passes any screen thumbnail to the ImageWindow whose ID equals
		/// SelectorBlockID.
		/// </summary>
		private void ProcessedMessage(string xml)
		{
			try
			{
				var saxml = XElement.Parse(xml);
				var processedObject = saxml.FromXElement();
				if (processedObject is State state)
				{
					Stop();
					App.ToForeground();
					state.Var.ForEach(SetDiagramVariable);
					state.Log.ForEach(AddLogMessage);
					if (state.SelectorVerifyResult != null)
					{
						App.ToForeground();

						var window = Application.Current.Windows.OfType<SelectorWindow>().FirstOrDefault(window => window.ID == state.SelectorBlockID);
						if (window != null)
							window.SelectorVerifyResult = state.SelectorVerifyResult.ToInt() != 0;
						else
						{
							var window2 = Application.Current.Windows.OfType<OldSelectorWindow>().FirstOrDefault(window => window.ID == state.SelectorBlockID);
							if (window2 != null)
								window2.SelectorVerifyResult = state.SelectorVerifyResult.ToInt() != 0;
						}
					}
					if (state.ImageScreenThumb != null)
					{
						App.ToForeground();

						var window = Application.Current.Windows.OfType<ImageWindow>().FirstOrDefault(window => window.ID == state.SelectorBlockID);
						if (window != null)
							window.SetImageScreenThumb(state.ImageScreenThumb);

					}
				}
				if (processedObject is LogItem log)
					AddLogMessage(log);
				if (processedObject is PSInfo info)
					ProcessedPSInfo(info);
				if (processedObject is Var var)
					SetDiagramVariable(var);
				if (processedObject is Block block)
				{
					// The server and client stop once a block or block list has been handed to the
					// main model.
					App.MainModel.ProcessBlock(block);
					Stop();
				}
				if (processedObject is BlockList blockList)
				{
					App.MainModel.ProcessBlockList(blockList);
					Stop();
				}
			}
			catch
			{

			}
		}

		private void ProcessedPSInfo(PSInfo info) => App.Current.Dispatcher.Invoke(new Action(() => App.MainModel.ProcessedPSInfo(info)));
		private void AddLogMessage(LogItem log) => App.Current.Dispatcher.Invoke(new Action(() => App.MainModel.AddLogMessage(log)));
		private void SetDiagramVariable(Var var) => App.Current.Dispatcher.Invoke(new Action(() => App.MainModel.SetDiagramVariable(var)));

		/// <summary>
		/// Add throws on a queue completed by Stop, and that message is silently dropped.
		/// </summary>
		public void SendMessage(XElement xml)
		{
			try
			{
				queue.Add(xml);
			}
			catch (Exception)
			{
			}
		}

		public void SendMessage(Command command)
		{
			try
			{
				var message = command.ToXElement();
				queue.Add(message);
			}
			catch
			{

			}
		}
	}
}
