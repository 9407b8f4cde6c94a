/*
 * Runs a loopback TCP server that launches an external agent process and exchanges XML messages
 * with it for the WPF designer. Once a connection is accepted the listener stops, so only one
 * agent connection is served at a time. Incoming bytes are read on a long-running thread, decoded
 * as UTF-8, split into whole XML messages and handed synchronously to the UI dispatcher. There
 * they update the run mode, block highlighting, diagram variables, logs and selector windows.
 * Outgoing messages pass through a blocking queue that a separate worker writes to the same
 * socket. Stop completes that queue, so the next Start builds a fresh one, and a cleanly closed
 * connection makes the reader call Start again.
 */
using DiagramDesigner.Models;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Xml.Linq;
using ToolboxDesigner.Windows;
using DiagramDesigner;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.ViewModels;

namespace Server
{
    public class TcpServer
    {
        /// <summary>
        /// True from listener.Start until a client is accepted or Stop runs; Start uses it to avoid
        /// starting the listener twice.
        /// </summary>
        public bool ActiveListener { get; private set; } = false;
        /// <summary>
        /// True while ProcessClient owns a connected socket; cleared by Stop or when the peer
        /// closes the stream.
        /// </summary>
        public bool ActiveClient { get; private set; } = false;

        /// <summary>
        /// On the first read of Instance, the private constructor runs: it reserves a port and
        /// builds the agent process object, which is not yet started.
        /// </summary>
        private static readonly Lazy<TcpServer> server = new Lazy<TcpServer>(() => { return new TcpServer(); });

        public static TcpServer Instance
        {
            get { return server.Value; }
        }

        private readonly IPAddress Adress;
        private readonly int port;
        /// <summary>
        /// Written by the reader thread in ProcessClient and read by the writer worker and by Stop,
        /// so all three share the same socket.
        /// </summary>
        private TcpClient tcpClient;

        /// <summary>
        /// Stop marks this queue complete, and a completed BlockingCollection rejects further adds,
        /// which is why Start replaces it.
        /// </summary>
        private BlockingCollection<XElement> queue = new BlockingCollection<XElement>();
        /// <summary>
        /// Holding the reference keeps the global port mutex handle open for the object's lifetime,
        /// so other instances keep seeing that port as taken.
        /// </summary>
        private Mutex thisMutex;
        private Process clientApp;
        private TcpListener listener;
        private Task worker;

        private TcpServer()
        {
            Adress = IPAddress.Loopback;

            // Ports are offset by the session id, so session 1 starts at 18936. If that port's
            // mutex already exists, the loop tries 18937, and so on.
            port = 18935 + Process.GetCurrentProcess().SessionId;
            // Создание MutexSecurity для Windows.
            MutexSecurity mutexSecurity = new MutexSecurity();
            // Создаём объект, представляющий идентификатор, внутренний для Windows.
            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);
            // Разрешаем всем пользователям изменение и синхронизацию мьютекса.
            mutexSecurity.AddAccessRule(rule);
            // Перебираем порты, пока не создадим новый мьютекс для порта
            while (true)
            {
                try
                {
                    // The mutex is created in the Global namespace with an everyone-allowed rule,
                    // so instances in other sessions collide on the same port name. When an
                    // existing mutex is found or creation throws, the loop moves to the next port.
                    thisMutex = new Mutex(true, string.Format("Global\\ProcessAgentPort{0}", port), out bool createdNew, mutexSecurity);
                    if (createdNew)
                    {
                        break;
                    }
                }
                catch
                {
                }
                // Reached both when the mutex already existed and when creating it threw, so
                // either case advances to the next port.
                port++;
            }

            listener = new TcpListener(Adress, port);
            // Only the Process object is created here; Start launches it after the listener is up,
            // so the agent can connect to the port it is given.
            clientApp = CreateClientApp();
        }

        private Process CreateClientApp()
        {
            Process app = new Process();
            // The agent is told to connect to the loopback address and the port reserved above.
            app.StartInfo = new ProcessStartInfo(MainHelpers.Paths.FileRobot, $"-connect 127.0.0.1 -port {port}") { UseShellExecute = true };
            app.EnableRaisingEvents = true;
            // Exited fires off the UI thread, so the handler posts its work to the dispatcher and
            // gives up when no application or dispatcher exists.
            app.Exited += new EventHandler((object e, EventArgs o) =>
            {
                try
                {
                    if (App.Current == null || App.Current.Dispatcher == null) return;

                    App.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Start may have replaced clientApp with a new process, so the exit of
                            // an older process is ignored.
                            if (clientApp != app) return;

                            Stop();
                            // Captured before CurrentRunMode is overwritten on the next line, so
                            // it reflects the mode the agent exited in.
                            bool currentIsDebug = Globals.Variables.IsCurrentModeInDebugModes;
                            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_IDLE;
                            // After a debug-mode run the designer is brought forward only when the
                            // setting allows it; after any other run it always is.
                            if (currentIsDebug)
                            {
                                if (Settings.Instance.SettingDebugMinimize)
                                    DiagramDesigner.App.ToForeground();
                            }
                            else
                                DiagramDesigner.App.ToForeground();
                        }
                        catch
                        {
                        }
                    }));
                }
                catch
                {
                }
            });
            return app;
        }

        public bool Start()
        {
            // The user declined to replace an already running agent, so nothing is started.
            if (VerifyAlreadyRunnedProcessAgent()) return false;

            if (!ActiveListener)
            {
                // Needed after a Stop, because the old queue has been completed and would throw on
                // Add.
                if (queue.IsAddingCompleted) queue = new BlockingCollection<XElement>();

                listener.Start();
                ActiveListener = true;
                try
                {
                    // Only one client is accepted per Start. If accepting fails or is cancelled by
                    // Stop, the continuation does nothing.
                    listener.AcceptTcpClientAsync().ContinueWith((Task<TcpClient> client) =>
                    {
                        if (client.IsCompleted && client.Status == TaskStatus.RanToCompletion)
                        {
                            // The read loop blocks on the socket, so it gets its own long-running
                            // thread instead of a pool thread.
                            Task.Factory.StartNew(() => ProcessClient(client.Result), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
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
                    // HasExited is true only for a process that ran and ended, so a fresh Process
                    // object is built. A never-started process throws InvalidOperationException
                    // here instead.
                    if (clientApp.HasExited)
                    {
                        clientApp = CreateClientApp();
                        clientApp.Start();
                    }
                    return true;
                }
                catch (InvalidOperationException)
                {
                    try
                    {
                        // Handles the first launch, when clientApp has never been started.
                        clientApp.Start();
                        return true;
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        // Starting the agent failed, for example because the executable is
                        // missing. Run mode is reset, the listener stops and the error is shown.
                        Globals.Variables.CurrentRunMode = CurrentRunMode.CR_IDLE;
                        Stop();
                        MessageBox.Show(e.Message ?? "", "Win32 exception.", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
                }
            }
            // Already listening: a second Start is a no-op that reports success.
            return true;
        }

        /// <summary>
        /// Returns true only when another holder of the session mutex exists and the user declines
        /// to restart the agent. Every other path, including any exception, returns false so Start
        /// goes on.
        /// </summary>
        private bool VerifyAlreadyRunnedProcessAgent()
        {
            try
            {
                string defaultDesignerMode = "Default";
                int currentSessionId = Process.GetCurrentProcess().SessionId;
                string currentMutexName = string.Format("ProcessAgent{0}ModeConnectDesigner{1}", currentSessionId, defaultDesignerMode);
                var expectedProcessFilePath = MainHelpers.Paths.FileRobot;

                // The name is per session and not global, so only agents in the same desktop
                // session are considered.
                var mutex = new Mutex(true, currentMutexName, out bool createdNew);
                if (!createdNew)
                {
                    if (MessageBox.Show(Languages.Properties.Resources.AlreadyRunnedText, Languages.Properties.Resources.AlreadyRunnedCaption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return true;

                    //завершаем все агенты, только текущей сессии текущего пользователя рабочего стола
                    var processAgents = System.Diagnostics.Process.GetProcessesByName("ProcessAgent");
                    // Only processes named ProcessAgent in this session whose executable path
                    // equals the configured agent path are killed. Reading MainModule can throw,
                    // and that ends the method through the outer catch.
                    foreach (var processAgent in processAgents)
                    {
                        if (processAgent.SessionId != currentSessionId)
                            continue;

                        if (processAgent.MainModule.FileName != expectedProcessFilePath)
                            continue;

                        try
                        {
                            processAgent.Kill();
                        }
                        catch
                        {
                        }
                    }
                }
                // The mutex is held only for the duration of the check and is released here.
                mutex.Close();
                mutex.Dispose();
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Also called from the UI thread by the exit handler and by message handling. All errors
        /// are swallowed, so calling it when nothing is running is harmless.
        /// </summary>
        public void Stop(bool isKillRobot = false)
        {
            try
            {
                // Stopping the listener cancels a pending accept, so its continuation skips
                // ProcessClient.
                listener.Stop();
                if (isKillRobot)
                    CloseProcessAgent();

                ActiveClient = false;
                ActiveListener = false;
                // Ends the consuming enumerable, so the Consuming worker finishes. Any later
                // SendMessage add fails and is swallowed until Start creates a new queue.
                queue.CompleteAdding();
                SetDefaultDiagramVariable();

                // The socket is closed only after the writer worker has completed, so no queued
                // write is cut off midway. Closing it makes the blocked read in ProcessClient
                // throw and return without restarting.
                worker?.ContinueWith((Task client) =>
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

        //восстанавливаем значения по умолчанию переменных всех диаграмм
        private void SetDefaultDiagramVariable()
        {
            try
            {
                // Dispatcher.Invoke runs synchronously, so the variables are reset before Stop
                // returns.
                if (App.Current == null || App.Current.Dispatcher == null) return;
                App.Current.Dispatcher.Invoke(() =>
                {
                    // The explicit foreach type casts each tab's content to DiagramViewModel. The
                    // list is materialised before the loop starts.
                    foreach (DiagramViewModel diagram in App.MainModel.TabItemList.Select(item => item.Content).ToList())
                    {
                        foreach (DiagramProperty property in diagram.Properties)
                            property.Value = property.DefaultValue;
                    }
                });

            }
            catch
            {
            }
        }

        private void CloseProcessAgent()
        {
            try
            {
                if (clientApp == null) return;
                // Looks the process up again by id. If it has exited, or was never started, the
                // call throws and the catch ignores it.
                Process process = Process.GetProcessById(clientApp.Id);
                if (process != null)
                    process.Kill();
            }
            catch
            {
            }
        }

        public void CloseClient()
        {
            try
            {
                // Asks the agent to close its main window instead of killing it. This has no
                // effect if the process has no window or has ended.
                clientApp.CloseMainWindow();
            }
            catch (Exception)
            {
            }
        }

        private void ProcessClient(object _client)
        {
            try
            {
                // From here on the listener is closed and the flags show a single active client
                // until the connection ends.
                tcpClient = _client as TcpClient;
                listener.Stop();
                ActiveListener = false;
                ActiveClient = true;

                CancellationTokenSource source = new CancellationTokenSource();
                CancellationToken token = source.Token;
                // The writer starts only once a socket exists, and the token lets the reader stop
                // it when the connection ends.
                worker = Task.Run(async () =>
                {
                    await Consuming(token);
                });

                string xmlText = null;
                // A read can end in the middle of a multi-byte character, so the stateful decoder
                // carries that partial character over to the next read. chars is sized for the
                // largest output one full buffer can decode to.
                byte[] bytes = new byte[96000];
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
                StringBuilder sb = new StringBuilder();
                NetworkStream stream = tcpClient.GetStream();
                try
                {
                    int i;
                    while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        // The decoder keeps the trailing bytes of a UTF-8 character split across
                        // two reads until the rest of it arrives.
                        int charCount = decoder.GetChars(bytes, 0, i, chars, 0);
                        xmlText = new string(chars, 0, charCount);
                        sb.Append(xmlText);
                        // Each read may complete none, one or several XML messages. IsXML is tried
                        // repeatedly on the accumulated text and each message it yields is
                        // dispatched in order, while incomplete text stays in the builder for the
                        // next read.
                        while (sb.IsXML(out var xml))
                        {
                            // Invoke blocks this reader until the UI thread has handled the
                            // message, so messages are processed strictly in arrival order.
                            App.Current.Dispatcher.Invoke(() => ProcessedMessage(xml));
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // The socket was closed locally, usually by Stop, so the writer is cancelled
                    // and the server is not restarted.
                    source.Cancel();
                    return;
                }
                catch (IOException)
                {
                    source.Cancel();
                    return;
                }
                catch (Exception)
                {
                }

                // Read returned 0, meaning the agent closed the connection. Cleanup runs and Start
                // listens again for the next connection, relaunching the agent if it has exited.
                ActiveClient = false;
                tcpClient.Close();
                stream.Close();
                source.Cancel();
                // Discards cached process information before Start checks whether the agent has
                // exited.
                clientApp.Refresh();
                Start();
            }
            catch
            {
            }
        }

        private void ProcessedMessage(string xml)
        {
            try
            {
                // Runs on the UI thread. A parse failure or any other exception drops the message
                // through the outer catch.
                XElement root = XElement.Parse(xml);
                object? type = root.FromXElement();
                switch (type)
                {
                    case State state:
                        // A state without a run mode keeps the current one.
                        Globals.Variables.CurrentRunMode = state.CurrentRunMode?.ToCurrentRunMode() ?? Globals.Variables.CurrentRunMode;

                        if (Globals.Variables.IsCurrentModeInPauseModes)
                        {
                            // In a pause mode the reported current and next block ids are stored,
                            // with missing ids treated as Guid.Empty, and the next block is shown.
                            if (state.CurrentBlockID.IsNotEmpty() || state.NextBlockID.IsNotEmpty())
                            {
                                Globals.Variables.SetBlockID(state.CurrentBlockID?.ToGuid() ?? Guid.Empty, state.NextBlockID?.ToGuid() ?? Guid.Empty);
                                App.MainModel.ShowBlock(Globals.Variables.__NextBlockID);
                            }
                        }
                        else
                        if (!Globals.Variables.IsCurrentModeInConsoleModes)
                        {
                            // Outside pause and console modes, block highlighting is cleared.
                            Globals.Variables.__NextBlockID = Guid.Empty;
                            Globals.Variables.__CurrentBlockID = Guid.Empty;
                        }

                        //если прислали остановку или паузу (это значит что мы свернули приложения по ошибки селектора) 
                        //ставим остановку и только потом разворачиваем
                        if (!(Globals.Variables.CurrentRunMode != CurrentRunMode.CR_IDLE && Globals.Variables.CurrentRunMode != CurrentRunMode.CR_STOP)
                            || Globals.Variables.CurrentRunMode == CurrentRunMode.CR_PAUSED)
                        {
                            // The enclosing condition is true when the mode is idle, stop or
                            // paused. Only in stop mode is the server stopped and the
                            // selector-error flags cleared.
                            if (Globals.Variables.IsStopMode)
                            {
                                Stop();
                                Globals.Variables.RunFromAutoDesigner = false;
                                //сбрасываем информацию о неудачном запуске продолжение из Autodesigner
                                Globals.Variables.IsErrorSelector = false;
                            }

                            //при заморозке мы не разворачиваем главное окно, что бы дать возможность в ручную исправить селектор 
                            //и продолжить выполнения сценария из Autodesigner
                            if (Globals.Variables.CurrentRunMode == CurrentRunMode.CR_PAUSED && Globals.Variables.RunFromAutoDesigner && Globals.Variables.IsErrorSelector)
                            {
                            }
                            else
                                App.ToForegroundAsNotSet();
                        }

                        //восстанавливаем диаграммные переменные, на момент остановки скрипта
                        state.Var.ForEach(SetDiagramVariable);

                        //отображаем лог функции, если он есть
                        state.Log.ForEach(AddLogMessage);

                        //обновляем значение в верифицировнной функции
                        if (state.SelectorVerifyResult != null)
                        {
                            // This break leaves the whole switch, so the thumbnail update below is
                            // skipped as well.
                            if (App.Current == null || App.Current.Dispatcher == null) break;
                            App.ToForeground();
                            // The verification result goes to the selector window whose ID matches
                            // the reported block. If none matches, the older window type is tried.
                            // Zero means false, and any other value means true.
                            SelectorWindow? selectorWindow = System.Windows.Application.Current.Windows.OfType<SelectorWindow>().FirstOrDefault(window => window.ID == state.SelectorBlockID);

                            if (selectorWindow != null)
                            {
                                selectorWindow.SelectorVerifyResult = state.SelectorVerifyResult.ToInt() == 0 ? false : true;
                            }
                            else
                            {
                                OldSelectorWindow? oldSelectorWindow = System.Windows.Application.Current.Windows.OfType<OldSelectorWindow>().FirstOrDefault(window => window.ID == state.SelectorBlockID);
                                if (oldSelectorWindow != null)
                                    oldSelectorWindow.SelectorVerifyResult = state.SelectorVerifyResult.ToInt() == 0 ? false : true;
                            }
                        }
                        //обновляем значения превьюшки изображения
                        if (state.ImageScreenThumb != null)
                        {
                            // The thumbnail is matched by the same SelectorBlockID. If no image
                            // window has that ID, nothing happens.
                            App.ToForeground();
                            ImageWindow? imageWindow = System.Windows.Application.Current.Windows.OfType<ImageWindow>().FirstOrDefault(window => window.ID == state.SelectorBlockID);
                            if (imageWindow != null)
                            {
                                imageWindow.SetImageScreenThumb(state.ImageScreenThumb);
                            }

                        }

                        break;

                    case LogItem log:
                        AddLogMessage(log);
                        break;

                    case PSInfo info:
                        if (info.InternalValue.IsNotEmpty())
                        {
                            // Element-not-found errors set the selector error flag and have their
                            // page-structure part moved out of the displayed text.
                            if (info.InternalValue.Contains("ERRORCONST_ELEMENTNOTFOUND:"))
                            {
                                Globals.Variables.IsErrorSelector = true;
                                info.InternalValue = RemovePageStructure(info.InternalValue);
                            }
                        }
                        ProcessedPSInfo(info);
                        break;

                    case Var var:
                        SetDiagramVariable(var);
                        break;

                    case Block block:
                        App.MainModel.ProcessBlock(block);
                        // After the agent returns a block or a block list, the exchange is over,
                        // so the server is stopped.
                        Stop();
                        break;

                    case BlockList blockList:
                        App.MainModel.ProcessBlockList(blockList);
                        Stop();
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: "ERRORCONST_ELEMENTNOTFOUND: sel START_PAGE_STRUCTURE tree END_PAGE_STRUCTURE"
        /// returns "ERRORCONST_ELEMENTNOTFOUND: sel". It stores " tree " as the page structure and
        /// "sel" as the selector value. Without the start marker, the input is returned unchanged
        /// and nothing is stored.
        /// </summary>
        private string RemovePageStructure(string value)
        {
            int startIndx = value.IndexOf("START_PAGE_STRUCTURE");
            if (startIndx < 0) return value;

            string result = value.Substring(0, startIndx).Trim();
            startIndx += "START_PAGE_STRUCTURE".Length;

            int endIndx = value.IndexOf("END_PAGE_STRUCTURE", startIndx);
            // The search starts after the start marker, so a positive index simply means the end
            // marker was found. Without it, the structure is left unset but the text after the
            // start marker is still dropped.
            if (endIndx > 0)
            {
                Globals.Variables.ErrorSelectorPageStructure = value.Substring(startIndx, endIndx - startIndx);
            }
            Globals.Variables.ErrorSelectorValue = result.Replace("ERRORCONST_ELEMENTNOTFOUND:", "").Trim();

            return result;
        }

        private void ProcessedPSInfo(PSInfo info)
        {
            App.Current.Dispatcher.Invoke(() => App.MainModel.ProcessedPSInfo(info));
        }

        private void AddLogMessage(LogItem log)
        {
            App.Current.Dispatcher.Invoke(() =>
            {
                App.MainModel.AddLogMessage(log);
            });
        }

        private void SetDiagramVariable(Var var)
        {
            App.Current.Dispatcher.Invoke(() => App.MainModel.SetDiagramVariable(var));
        }

        private async Task Consuming(CancellationToken token)
        {
            try
            {
                // Blocks until a message is queued. It ends when Stop completes the queue or
                // ProcessClient cancels the token, and cancellation is caught below.
                foreach (var xml in queue.GetConsumingEnumerable(token))
                {
                    try
                    {
                        await WriteMessage(xml);
                    }
                    catch (Exception)
                    {
                        // A failed write ends the loop, so later queued messages are not sent on
                        // this connection.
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
                NetworkStream stream = tcpClient.GetStream();
                if (stream.CanWrite)
                {
                    // Written to the same socket the reader uses; awaiting each write and flush
                    // keeps messages in queue order.
                    var sendBytes = xml.ToByteArray(true);
                    await stream.WriteAsync(sendBytes, 0, sendBytes.Length);
                    await stream.FlushAsync();
                }
                else
                {
                    // A stream that cannot be written is closed together with its client, which
                    // ends the reader's loop through its exception path.
                    tcpClient.Close();
                    stream.Close();
                    return;
                }
            }
        }

        public void SendMessage(XElement xml)
        {
            try
            {
                // Only queues the message, so the caller does not wait for the socket. After Stop
                // the add throws and the message is dropped.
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
                // The command is serialised to XML and then queued like any other message.
                XElement xml = command.ToXElement<Command>();
                queue.Add(xml);
            }
            catch
            {
            }
        }

    }
}
