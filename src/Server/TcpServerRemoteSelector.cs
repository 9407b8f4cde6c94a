/*
 * Runs a TCP server on all network interfaces that serves one remote client at a time. It reads
 * XML messages from that client and applies them to the open diagrams on the UI thread, while
 * sending queued XML back. The constructor picks the first free port, starting from the configured
 * debug port plus ten, for which this process newly creates a global named mutex. Start listens
 * and hands the accepted connection to ProcessClient, which stops the listener, starts Consuming
 * to drain the shared queue to the socket, reads until the stream ends and then calls Start again.
 * Stop closes the listener, completes the queue and resets diagram variables, and Start replaces a
 * completed queue.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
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
using DiagramDesigner.ViewModels;
using Languages.Properties;
using ToolboxDesigner.Windows;

namespace Server
{
	public class TcpServerRemoteSelector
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
		/// Прослушиватель запросов и связка с клиентом.
		/// </summary>
		private TcpListener listener;

		/// <summary>
		/// Task running Consuming for the current client; Stop chains a close of tcpClient after
		/// it.
		/// </summary>
		private Task worker;

		/// <summary>
		/// Lazy runs the private constructor once, on the first read of Instance, so the port scan
		/// happens only then.
		/// </summary>
		private static readonly Lazy<TcpServerRemoteSelector> server = new Lazy<TcpServerRemoteSelector>(() => new TcpServerRemoteSelector());
		#endregion

		#region Properties
		public static TcpServerRemoteSelector Instance => server.Value;

		/// <summary>
		/// True from Start until a client is accepted or Stop runs.
		/// </summary>
		public bool ActiveListener { get; private set; } = false;

		/// <summary>
		/// True while ProcessClient is reading from a connected client.
		/// </summary>
		public bool ActiveClient { get; private set; } = false;
		#endregion

		/// <summary>
		/// Свойство с сообщениями, которые необходимо отправить клиенту - запущенному приложению.
		/// </summary>
		private BlockingCollection<XElement> queue = new BlockingCollection<XElement>();

		/// <summary>
		/// Port scan example: with a configured port of 5000, 5010 is tried first; if another
		/// process already holds "Global\ProcessAgentPort5010", createdNew is false and 5011 is
		/// tried, and so on. The mutex is kept in thisMutex so that later instances skip this port.
		/// </summary>
		private TcpServerRemoteSelector()
		{
			Adress = IPAddress.Any;
			port = Settings.Instance.DebugRemotePortRobot + 10;

			var mutexSecurity = new MutexSecurity();
			// Grants the world SID Modify and Synchronize, so processes under other accounts can
			// also open this global name and see that the port is taken.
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
				// Reached both when the mutex already exists and when creating it throws.
				port++;
			}

			listener = new TcpListener(Adress, port);
		}

		/// <summary>
		/// Запуск сервера, который становится в положение прослушивания запроса на соединение с клиента. 
		/// </summary>
		public bool Start()
		{
			if (!ActiveListener)
			{
				// Stop calls CompleteAdding, after which Add throws, so a fresh queue is needed
				// before serving a new client.
				if (queue.IsAddingCompleted)
					queue = new BlockingCollection<XElement>();

				listener.Start();
				ActiveListener = true;

				try
				{
					// Accepts a single client; ProcessClient runs on a long-running thread only if
					// the accept succeeded, so a listener stopped before any client arrives starts
					// nothing.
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
					Globals.Variables.CurrentRunMode = CurrentRunMode.CR_IDLE;
					Stop();
					return false;
				}

				try
				{
					return true;
				}
				catch (InvalidOperationException)
				{
					try
					{
						return true;
					}
					catch (System.ComponentModel.Win32Exception ex)
					{
						Globals.Variables.CurrentRunMode = CurrentRunMode.CR_IDLE;
						Stop();
						MessageBox.Show(ex.Message ?? "", "Win32 exception.", MessageBoxButton.OK, MessageBoxImage.Error);
						return false;
					}
				}
			}

			return true;
		}

		public void Stop()
		{
			try
			{
				// Order matters: CompleteAdding lets Consuming finish once the queue is empty, and
				// tcpClient is closed only after that worker completes, so queued replies can
				// still be written.
				listener.Stop();

				ActiveClient = false;
				ActiveListener = false;
				queue.CompleteAdding();
				SetDefaultDiagramVariable();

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
		/// On the UI thread, sets every property of each tab's diagram back to its DefaultValue;
		/// exceptions are swallowed.
		/// </summary>
		private void SetDefaultDiagramVariable()
		{
			try
			{
				App.Current.Dispatcher.Invoke(new Action(() => App.MainModel.TabItemList.Select(item => item.Content).ToList()
					.ForEach((DiagramViewModel diagram) => diagram.Properties.ToList()
					.ForEach(property => property.Value = property.DefaultValue))));
			}
			catch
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
				// Only one client is served: the listener stops here and is restarted by Start
				// when this connection ends.
				listener.Stop();
				ActiveListener = false;
				ActiveClient = true;
				App.Current.Dispatcher.Invoke(new Action(LogRemoteStart));

				var cancelTokenSource = new CancellationTokenSource();
				var token = cancelTokenSource.Token;
				// Consuming writes outgoing messages concurrently with the read loop below, and
				// the token stops it when the connection ends.
				worker = Task.Run((Func<Task>)(async () => await Consuming(token)));
				string responder = null;
				byte[] buffer = new byte[96000];
				// The decoder keeps state between reads, so a multi-byte UTF-8 character split
				// across two reads still decodes correctly; chars is sized for the worst case of a
				// full 96000-byte buffer.
				var decoder = Encoding.UTF8.GetDecoder();
				var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
				var jsonStringBuilder = new StringBuilder();
				var stream = tcpClient.GetStream();
				try
				{
					int i;
					// Read returns 0 when the client closes the connection, which ends the loop
					// normally.
					while ((i = stream.Read(buffer, 0, buffer.Length)) != 0)
					{
						responder = new string(chars, 0, decoder.GetChars(buffer, 0, i, chars, 0));
						jsonStringBuilder.Append(responder);

						// Handles every message IsXML yields from the accumulated text, each
						// synchronously on the UI thread, before reading more.
						while (jsonStringBuilder.IsXML(out var xml))
							App.Current.Dispatcher.Invoke(new Action(() => ProcessedMessage(xml)));
					}
				}
				catch (ObjectDisposedException)
				{
					// A disposed stream ends this connection without restarting the listener.
					ActiveClient = false;
					tcpClient.Close();
					cancelTokenSource.Cancel();
					return;
				}
				catch (System.IO.IOException)
				{
					cancelTokenSource.Cancel();
					// If Stop already completed the queue, it returns without restarting;
					// otherwise it falls through to close and listen again.
					if (queue.IsAddingCompleted) return;
				}
				catch (Exception)
				{
				}
				// Reached on a normal end of the stream or on other errors: it cleans up and calls
				// Start to wait for the next client.
				ActiveClient = false;
				tcpClient.Close();
				stream.Close();
				cancelTokenSource.Cancel();
				Start();
			}
			catch
			{

			}
		}

		/// <summary>
		/// GetConsumingEnumerable blocks until a message arrives. It ends once the queue is
		/// completed and empty, or throws when the token is cancelled. A write failure is rethrown,
		/// leaves the loop and is swallowed, so any later messages stay unsent.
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
		/// Runs on the UI thread, so the helper methods' Dispatcher.Invoke calls execute inline.
		/// The parsed object is dispatched by its runtime type. A State stops the server first and
		/// then applies its variables, logs and selector verification result, which goes to the
		/// SelectorWindow with a matching ID or, failing that, the OldSelectorWindow; any nonzero
		/// value means true.
		/// </summary>
		private void ProcessedMessage(string xml)
		{
			try
			{
				App.ToForeground();
				var saxml = XElement.Parse(xml);
				var processedObject = saxml.FromXElement();
				if (processedObject is State state)
				{
					Stop();
					state.Var.ForEach(SetDiagramVariable);
					state.Log.ForEach(AddLogMessage);
					if (state.SelectorVerifyResult != null)
					{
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
				}
				if (processedObject is LogItem log)
					AddLogMessage(log);
				if (processedObject is PSInfo info)
					ProcessedPSInfo(info);
				if (processedObject is Var var)
					SetDiagramVariable(var);
				if (processedObject is Block block)
				{
					// The thumb image ID is cleared before the block is handed on, and the server
					// stops once it has been processed.
					block.ClearThumbImageID();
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
		/// After Stop and before the next Start, Add throws on the completed queue and the message
		/// is silently dropped.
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

		/// <summary>
		/// Reads tcpClient's remote endpoint, so it must run only after ProcessClient assigns
		/// tcpClient.
		/// </summary>
		private void LogRemoteStart() => App.MainModel.AddLogMessageInfo(string.Format(Resources.DebugRemoteStart, DiagramDesigner.Extensions.GetIP(tcpClient.Client.RemoteEndPoint.ToString())), false, "", "");
	}
}
