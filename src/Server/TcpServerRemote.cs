/*
 * Runs a single-connection TCP server for remote debugging: incoming UTF-8 XML messages are
 * handled on the WPF UI thread, and outgoing messages are written from a queue. The constructor
 * reserves a port through a named global mutex. Start listens and hands the first accepted client
 * to ProcessClient on a long-running task. ProcessClient stops the listener, starts a writer task
 * that drains the queue, and reads the stream until it closes, then calls Start again for the next
 * client. SendMessage only enqueues, and Stop completes the queue and resets diagram variables to
 * their defaults.
 */
using DiagramDesigner;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using static DiagramDesigner.Models.Globals;

namespace Server
{
    /// <summary>
    /// Singleton; the only instance is created on first access to Instance.
    /// </summary>
    public class TcpServerRemote
    {
        public static TcpServerRemote Instance => server.Value;
        /// <summary>
        /// True from Start until a client is accepted or Stop runs.
        /// </summary>
        public bool ActiveListener { get; private set; } = false;
        /// <summary>
        /// True while ProcessClient is serving a connected client.
        /// </summary>
        public bool ActiveClient { get; private set; } = false;

        #region Local fields
        private readonly System.Net.IPAddress Adress;
        private readonly int port;
        private System.Net.Sockets.TcpClient tcpClient;
        /// <summary>
        /// Held for the object's lifetime so that no other process claims the same port through the
        /// same mutex name.
        /// </summary>
        private System.Threading.Mutex thisMutex;
        private System.Net.Sockets.TcpListener listener;
        /// <summary>
        /// Outgoing messages, drained by Consuming; replaced in Start once completed, because a
        /// completed BlockingCollection rejects Add.
        /// </summary>
        private BlockingCollection<XElement> queue = new BlockingCollection<XElement>();
        /// <summary>
        /// Writer task of the current connection; Stop chains the client close onto it.
        /// </summary>
        private System.Threading.Tasks.Task worker;
        #endregion

        #region Initialization
        static readonly Lazy<TcpServerRemote> server = new Lazy<TcpServerRemote>(() => new TcpServerRemote());

        private TcpServerRemote()
        {
            Adress = System.Net.IPAddress.Any;
            port = Settings.Instance.DebugRemotePortRobot;
            var ms = new System.Security.AccessControl.MutexSecurity();
            // Grants the World SID Modify and Synchronize so processes under other accounts can
            // open the same Global mutex.
            ms.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.MutexRights.Modify | System.Security.AccessControl.MutexRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
            // Probes ports upward from the configured one until this process creates the mutex for
            // that port; an existing mutex or a creation exception moves on. Example: configured
            // 5000 with 5000 already claimed gives isNew false, so the listener uses 5001.
            while (true)
            {
                try
                {
                    thisMutex = new System.Threading.Mutex(true, string.Format("Global\\ProcessAgentPort{0}", port), out var isNew, ms);
                    if (isNew)
                    {
                        break;
                    }
                }
                catch
                {
                }
                port += 1;
            }
            // Bound on all interfaces but not started until Start.
            listener = new System.Net.Sockets.TcpListener(Adress, port);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Returns false only when setting up the accept throws; an already listening server
        /// returns true without doing anything.
        /// </summary>
        public bool Start()
        {
            if (!ActiveListener)
            {
                // After Stop the old queue is completed, so a fresh one is needed for SendMessage
                // to work again.
                if (queue.IsAddingCompleted) queue = new BlockingCollection<XElement>();
                listener.Start();
                ActiveListener = true;
                try
                {
                    // Accepts one client only; if the listener is stopped first, the accept task
                    // does not run to completion and no client is processed.
                    listener.AcceptTcpClientAsync().ContinueWith(client =>
                    {
                        if (client.IsCompleted && client.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                        {
                            _ = System.Threading.Tasks.Task.Factory.StartNew(() => ProcessClient(client.Result), System.Threading.CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default);
                        }
                    });
                    return true;
                }
                catch (Exception)
                {
                    Variables.CurrentRunMode = CurrentRunMode.CR_IDLE;
                    Stop();
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Exceptions are swallowed, so Stop can be called repeatedly or before Start.
        /// </summary>
        public void Stop()
        {
            try
            {
                listener.Stop();
                ActiveClient = false;
                ActiveListener = false;
                // Lets the writer finish the items already queued and then end its loop; later
                // SendMessage calls drop their messages until Start replaces the queue.
                queue.CompleteAdding();
                SetDefaultDiagramVariable();

                // Because the writer catches its own exceptions, its task normally runs to
                // completion, so the client is closed after pending writes unless the reader has
                // cancelled the writer.
                worker?.ContinueWith(client =>
                {
                    if (client.IsCompleted && client.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                    {
                        tcpClient?.Close();
                    }
                });
            }
            catch
            {
            }
        }
        #endregion

        #region Local methods
        private void SetDefaultDiagramVariable()
        {
            try
            {
                // Resets every property of the diagram in each open tab to its default value, on
                // the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => App.MainModel.TabItemList.Select(item => item.Content).ToList().ForEach((DiagramViewModel diagram) =>
                {
                    foreach (var @prop in diagram.Properties)
                    {
                        @prop.Value = @prop.DefaultValue;
                    }
                }));
            }
            catch
            {
            }
        }
        /// <summary>
        /// The listener is stopped here, so further connections are refused until Start runs again
        /// at the end.
        /// </summary>
        private void ProcessClient(object _client)
        {
            try
            {
                tcpClient = _client as System.Net.Sockets.TcpClient;
                listener.Stop();
                ActiveListener = false;
                ActiveClient = true;
                System.Windows.Application.Current.Dispatcher.Invoke(() => App.MainModel.AddLogMessageInfo(string.Format(Languages.Properties.Resources.DebugRemoteStart, tcpClient.Client.RemoteEndPoint.ToString().GetIP()), false));

                // Cancelled when reading ends so the writer task stops with the connection.
                var cancelTokenSource = new CancellationTokenSource();
                var token = cancelTokenSource.Token;

                worker = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        await Consuming(token);
                    }
                    catch (Exception)
                    {
                    }
                });

                string data = null;
                // The char buffer is sized by GetMaxCharCount so decoding a full byte buffer
                // always fits.
                byte[] bytes = new Byte[96000];
                // The Decoder keeps partial multi-byte sequences between reads, so a character
                // split across two reads still decodes once its last bytes arrive.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
                StringBuilder request = new StringBuilder();

                var stream = tcpClient.GetStream();

                try
                {
                    int i;
                    // Read returns 0 when the remote side closes the connection normally.
                    while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        data = new string(chars, 0, decoder.GetChars(bytes, 0, i, chars, 0));
                        request.Append(data);
                        // Text accumulates across reads, and every complete message IsXML finds is
                        // handled before the next read; Invoke blocks reading until the UI thread
                        // has processed it.
                        while (request.IsXML(out var xml))
                        {
                            Application.Current.Dispatcher.Invoke(() => ProcessedMessage(xml));
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // The stream was disposed on this side, so the method ends without restarting
                    // the listener.
                    cancelTokenSource.Cancel();
                    return;
                }
                catch (System.IO.IOException)
                {
                    cancelTokenSource.Cancel();
                    // After Stop the queue is completed and the session ends; otherwise a dropped
                    // connection falls through to the restart below.
                    if (queue.IsAddingCompleted) return;
                }
                catch (Exception)
                {
                }
                // Releases this connection and listens again for the next client.
                ActiveClient = false;
                tcpClient.Close();
                stream.Close();
                cancelTokenSource.Cancel();
                Start();
                return;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes queued messages in order; ends when the queue is completed and empty, when the
        /// token is cancelled, or on the first failed write, after which nothing more is sent on
        /// this connection.
        /// </summary>
        private async System.Threading.Tasks.Task Consuming(CancellationToken token)
        {
            try
            {
                foreach (var item in queue.GetConsumingEnumerable(token))
                {
                    try
                    {
                        await WriteMessage(item);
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
        async System.Threading.Tasks.Task WriteMessage(XElement xml)
        {
            // With no client connected the message is discarded.
            if (tcpClient != null)
            {
                var stream = tcpClient.GetStream();
                if (stream.CanWrite)
                {
                    byte[] sendBytes = xml.ToByteArray(true);
                    await stream.WriteAsync(sendBytes, 0, sendBytes.Length);
                    await stream.FlushAsync();
                }
                else
                {
                    // A stream that cannot be written closes the whole connection, which also ends
                    // the reader's loop.
                    tcpClient.Close();
                    stream.Close();
                    return;
                }
            }
        }
        /// <summary>
        /// Runs on the UI thread; the parsed element is mapped to a model object and each matching
        /// type is handled, with all errors swallowed.
        /// </summary>
        private void ProcessedMessage(string xml)
        {
            try
            {
                var document = XElement.Parse(xml);
                var obj = document.FromXElement();

                if (obj is State state)
                {
                    // A State without a run mode keeps the current mode.
                    Variables.CurrentRunMode = state.CurrentRunMode?.ToCurrentRunMode() ?? Variables.CurrentRunMode;

                    // In pause modes the reported block IDs are stored and the next block is
                    // shown; outside pause and console modes both IDs are cleared.
                    if (Variables.IsCurrentModeInPauseModes)
                    {
                        if (state.CurrentBlockID.IsNotEmpty() || state.NextBlockID.IsNotEmpty())
                        {
                            Variables.SetBlockID(state.CurrentBlockID?.ToGuid() ?? Guid.Empty, state.NextBlockID?.ToGuid() ?? Guid.Empty);
                            App.MainModel.ShowBlock(Variables.__NextBlockID);
                        }
                    }
                    else if (!Variables.IsCurrentModeInConsoleModes)
                    {
                        Variables.__NextBlockID = Guid.Empty;
                        Variables.__CurrentBlockID = Guid.Empty;
                    }

                    // Idle, stopped and paused states return focus to the app, and stop mode also
                    // ends the session.
                    if (Variables.CurrentRunMode == CurrentRunMode.CR_IDLE || Variables.CurrentRunMode == CurrentRunMode.CR_STOP || Variables.CurrentRunMode == CurrentRunMode.CR_PAUSED)
                    {
                        if (Variables.IsStopMode)
                        {
                            Stop();
                        }
                        App.ToForegroundAsNotSet();
                    }
                    state.Var.ForEach(SetDiagramVariable);
                    state.Log.ForEach(AddLogMessage);

                    if (state.SelectorVerifyResult != null)
                    {
                        App.ToForeground();

                        // The result goes to the selector window whose ID matches the block; if
                        // none exists, a matching old-style window is tried instead.
                        var window = Application.Current.Windows?.OfType<ToolboxDesigner.Windows.SelectorWindow>().FirstOrDefault((ToolboxDesigner.Windows.SelectorWindow item) => item.ID == state.SelectorBlockID);
                        if (window is object)
                        {
                            // A ToInt result of 0 gives false and any other value gives true.
                            window.SelectorVerifyResult = state.SelectorVerifyResult.ToInt() == 0 ? false : true;
                        }
                        else
                        {
                            var windowOld = Application.Current.Windows?.OfType<ToolboxDesigner.Windows.OldSelectorWindow>().FirstOrDefault((ToolboxDesigner.Windows.OldSelectorWindow item) => item.ID == state.SelectorBlockID);
                            if (windowOld is object) windowOld.SelectorVerifyResult = state.SelectorVerifyResult.ToInt() == 0 ? false : true;
                        }
                    }

                    if (state.ImageScreenThumb is object)
                    {
                        App.ToForeground();
                        // The image window is also matched on SelectorBlockID.
                        var window = Application.Current.Windows?.OfType<ToolboxDesigner.Windows.ImageWindow>().FirstOrDefault((ToolboxDesigner.Windows.ImageWindow item) => item.ID == state.SelectorBlockID);
                        if (window is object)
                        {
                            window.SetImageScreenThumb(state.ImageScreenThumb);
                        }
                    }
                }

                if (obj is LogItem log)
                {
                    AddLogMessage(log);
                }

                if (obj is PSInfo psinfo)
                {
                    ProcessedPSInfo(psinfo);
                }

                if (obj is Var var)
                {
                    SetDiagramVariable(var);
                }

                // A Block or BlockList reply is the final message of a session, so the server
                // stops after passing it on.
                if (obj is Block block)
                {
                    App.MainModel.ProcessBlock(block);
                    Stop();
                }

                if (obj is BlockList blocklist)
                {
                    App.MainModel.ProcessBlockList(blocklist);
                    Stop();
                }
            }
            catch
            {
            }
        }
        private void ProcessedPSInfo(PSInfo info)
        {
            Application.Current.Dispatcher.Invoke(() => App.MainModel.ProcessedPSInfo(info));
        }
        /// <summary>
        /// Called both from the UI thread and from State handling; Dispatcher.Invoke on the UI
        /// thread runs the delegate directly.
        /// </summary>
        private void AddLogMessage(LogItem log)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                App.MainModel.AddLogMessage(log);
            });
        }
        private void SetDiagramVariable(Var var)
        {
            Application.Current.Dispatcher.Invoke(() => App.MainModel.SetDiagramVariable(var));
        }
        #endregion

        /// <summary>
        /// Only enqueues; failures, such as adding after Stop completed the queue, are silently
        /// ignored.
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
        /// <summary>
        /// Serializes the command with ToXElement and queues it like any other message.
        /// </summary>
        public void SendMessage(Command command)
        {
            try
            {
                var xml = command.ToXElement();
                queue.Add(xml);
            }
            catch
            {
            }
        }
    }
}
