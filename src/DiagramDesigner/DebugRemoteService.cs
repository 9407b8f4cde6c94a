using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner
{
    /// <summary>
    /// The designer's end of remote debugging: it listens on DebugRemotePortAssistant for the
    /// assistants of remote machines. Each assistant that connects is a session, known by its IP.
    /// The session of DebugRemoteDefaultClient (or the only one connected) gets the commands:
    /// start the robot agent so it connects back to this designer, start it for capturing a
    /// selector, stop it, save a published robot, mouse clicks and screen requests. A command is
    /// text of the form "|Name~arg~arg|" ended by "###".
    /// </summary>
    public class DebugRemoteService
    {
        public delegate void ReceivedClientHandler(object sender, byte[] buffer, long offset, long size);

        public static DebugRemoteService Instance => instance.Value;
        private static readonly Lazy<DebugRemoteService> instance = new Lazy<DebugRemoteService>(() => new DebugRemoteService());

        private TcpListener listener = null;
        private readonly List<DebugRemoteSession> sessions = new List<DebugRemoteSession>();

        /// <summary>
        /// Raised, off the UI thread, when a session connects or disconnects.
        /// </summary>
        public event EventHandler SessionsChanged;

        public bool IsStarted => listener != null;

        public List<DebugRemoteSession> Sessions
        {
            get { lock (sessions) return sessions.Where(s => s.IsConnected).ToList(); }
        }

        /// <summary>
        /// The session that gets the commands: the default client's when it is connected, else the
        /// only connected one.
        /// </summary>
        public DebugRemoteSession ActiveSession
        {
            get
            {
                var connected = Sessions;
                var session = connected.FirstOrDefault(s => s.IP == Settings.Instance.DebugRemoteDefaultClient);
                if (session == null && connected.Count == 1) session = connected[0];
                return session;
            }
        }

        /// <summary>
        /// Remote debugging can start only with the server listening and a client to send to;
        /// otherwise the reason is logged.
        /// </summary>
        public bool IsCanStart
        {
            get
            {
                if (IsStarted && ActiveSession != null) return true;
                App.MainModel?.AddLogError(Languages.Properties.Resources.DebugRemoteNeed);
                return false;
            }
        }

        public void ServerStart()
        {
            if (listener != null) return;
            try
            {
                listener = new TcpListener(IPAddress.Any, Settings.Instance.DebugRemotePortAssistant);
                listener.Start();
                _ = AcceptLoop(listener);
            }
            catch (Exception ex)
            {
                listener = null;
                App.cLog?.Error("DebugRemoteService: " + ex.Message);
            }
        }

        public void ServerStop()
        {
            var l = listener;
            listener = null;
            try { l?.Stop(); } catch { }
            List<DebugRemoteSession> all;
            lock (sessions) { all = sessions.ToList(); sessions.Clear(); }
            foreach (var s in all) s.Close();
            if (all.Count > 0) SessionsChanged?.Invoke(this, EventArgs.Empty);
        }

        public DebugRemoteSession GetSession2IP(string ip)
        {
            return Sessions.FirstOrDefault(s => s.IP == ip);
        }

        /// <summary>
        /// Asks the remote assistant to start the robot agent, which connects back to this
        /// designer's robot port.
        /// </summary>
        public bool ClientStart()
        {
            return SendClientCommand($"|ClientStart~{Settings.Instance.DebugRemotePortRobot}|");
        }

        public bool ClientStartSelector()
        {
            return SendClientCommand($"|ClientStartSelector~{Settings.Instance.DebugRemotePortRobot}|");
        }

        public bool ClientStop()
        {
            return SendClientCommand("|ClientStop|");
        }

        /// <summary>
        /// Sends a published robot file, base64-encoded, to be saved on the remote machine under
        /// its name.
        /// </summary>
        public bool ClientSaveRobot(string name, string fileName)
        {
            try
            {
                var content = Convert.ToBase64String(File.ReadAllBytes(fileName));
                return SendClientCommand($"|ClientSaveRobot~{name}~{content}|");
            }
            catch (Exception ex)
            {
                App.MainModel?.AddLogError(ex);
                return false;
            }
        }

        public bool SendClientCommand(string command)
        {
            var session = ActiveSession;
            if (session == null) return false;
            return session.SendAsync(command + "###");
        }

        private async Task AcceptLoop(TcpListener thisListener)
        {
            while (listener == thisListener)
            {
                TcpClient client;
                try
                {
                    client = await thisListener.AcceptTcpClientAsync();
                }
                catch
                {
                    return;
                }
                var session = new DebugRemoteSession(this, client);
                lock (sessions)
                {
                    // A reconnect from the same machine replaces its old session.
                    foreach (var old in sessions.Where(s => s.IP == session.IP).ToList())
                    {
                        old.Close();
                        sessions.Remove(old);
                    }
                    sessions.Add(session);
                }
                SessionsChanged?.Invoke(this, EventArgs.Empty);
                session.StartReading();
            }
        }

        private void OnSessionClosed(DebugRemoteSession session)
        {
            bool removed;
            lock (sessions) removed = sessions.Remove(session);
            if (removed) SessionsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// One connected assistant. What it sends (such as screen images ending with "END") is
        /// handed on through OnReceivedClient as it arrives.
        /// </summary>
        public class DebugRemoteSession
        {
            private readonly DebugRemoteService service;
            private readonly TcpClient client;
            private readonly NetworkStream stream;
            private readonly object sendLock = new object();

            public event ReceivedClientHandler OnReceivedClient;

            public string IP { get; }
            public bool IsConnected { get; private set; } = true;

            internal DebugRemoteSession(DebugRemoteService service, TcpClient client)
            {
                this.service = service;
                this.client = client;
                stream = client.GetStream();
                IP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            }

            internal void StartReading()
            {
                Task.Run(() =>
                {
                    var buffer = new byte[65536];
                    try
                    {
                        while (true)
                        {
                            int read = stream.Read(buffer, 0, buffer.Length);
                            if (read <= 0) break;
                            OnReceivedClient?.Invoke(this, buffer, 0, read);
                        }
                    }
                    catch { }
                    Close();
                });
            }

            public bool SendAsync(string text)
            {
                if (!IsConnected) return false;
                var data = Encoding.UTF8.GetBytes(text);
                Task.Run(() =>
                {
                    try
                    {
                        lock (sendLock) stream.Write(data, 0, data.Length);
                    }
                    catch
                    {
                        Close();
                    }
                });
                return true;
            }

            public override string ToString() => IP;

            internal void Close()
            {
                if (!IsConnected) return;
                IsConnected = false;
                try { client.Close(); } catch { }
                service.OnSessionClosed(this);
            }
        }
    }
}
