/*
 * Routes debugger start, stop and messaging either to the local TcpServer or to the remote pair
 * TcpServerRemote and DebugRemoteService. Settings.Instance.ModeDebugRemote is read again on every
 * call to choose between them. The selector path exists only in remote mode, where it starts the
 * selector server and client and then waits for a client to connect.
 */
using DiagramDesigner.Framework;
using DiagramDesigner.Infrastructure;
using Server;
using System;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DiagramDesigner
{
    public class ModeDebugControl
    {
        public static bool Start(bool isCapture)
        {
            // In remote mode a capture start is refused with a logged error. Otherwise the steps
            // run in order: check IsCanStart, start the remote server, start the client. The
            // method returns false at the first step that fails, and the later steps are not run.
            if (Settings.Instance.ModeDebugRemote)
            {
                if (isCapture)
                {
                    App.MainModel.AddLogError(Languages.Properties.Resources.DebugRemoteIncorrectMode);
                    return false;
                }
                if (!DebugRemoteService.Instance.IsCanStart) { return false; }
                if (!TcpServerRemote.Instance.Start()) { return false; }
                if (!DebugRemoteService.Instance.ClientStart()) { return false; }
                return true;
            }
            return TcpServer.Instance.Start();
        }
        public static async Task<bool> StartSelector()
        {
            if (Settings.Instance.ModeDebugRemote)
            {
                if (!DebugRemoteService.Instance.IsCanStart) { return false; }
                if (!TcpServerRemoteSelector.Instance.Start()) { return false; }
                if (!DebugRemoteService.Instance.ClientStartSelector()) { return false; }
                // Polls on a pool thread every 100 ms for up to 10000 ms, about 100 checks, and
                // stops early once a client is active. ActiveClient is read again afterwards to
                // form the result.
                await Task.Run(() =>
                {
                    int time = 10000;
                    while (time > 0)
                    {
                        if (TcpServerRemoteSelector.Instance.ActiveClient) return;
                        System.Threading.Thread.Sleep(100); time -= 100;
                    }
                });
                return TcpServerRemoteSelector.Instance.ActiveClient;
            }
            // Without remote mode there is no selector, so this always reports false.
            return false;
        }
        public static bool ActiveClient
        {
            get
            {
                if (Settings.Instance.ModeDebugRemote) return TcpServerRemote.Instance.ActiveClient;
                else return TcpServer.Instance.ActiveClient;
            }
        }

        public static void Stop()
        {
            if (Settings.Instance.ModeDebugRemote)
            {
                TcpServerRemote.Instance.Stop();
                DebugRemoteService.Instance.ClientStop();
            }
            else TcpServer.Instance.Stop(false);
        }
        /// <summary>
        /// In remote mode this is identical to Stop; in local mode the only difference is the true
        /// passed to TcpServer.Stop.
        /// </summary>
        internal static void Abort()
        {
            if (Settings.Instance.ModeDebugRemote)
            {
                TcpServerRemote.Instance.Stop();
                DebugRemoteService.Instance.ClientStop();
            }
            else TcpServer.Instance.Stop(true);
        }
        internal static void SendMessage(XElement xml)
        {
            if (Settings.Instance.ModeDebugRemote) TcpServerRemote.Instance.SendMessage(xml);
            else TcpServer.Instance.SendMessage(xml);
        }
        internal static void SendMessage(Models.Command message)
        {
            if (Settings.Instance.ModeDebugRemote) TcpServerRemote.Instance.SendMessage(message);
            else TcpServer.Instance.SendMessage(message);
        }
    }
}
