using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DiagramDesigner.Tests
{
    /// <summary>
    /// A server the test starts on 127.0.0.1 in place of the orchestration or AI server; the
    /// program's own proxy setting says "no proxy", so the requests go straight to it.
    /// </summary>
    public abstract class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        protected readonly string server;
        protected string method, url, authorization, contentType, body;

        protected LocalServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(server);
            listener.Start();
            ProgramProxy.Setting.NoProxy = true;
        }

        public void Dispose() => listener.Close();

        // Answers the next request with the status and text given, and keeps what it was sent.
        protected Task Answer(int status, string reply) => Task.Run(() =>
        {
            var context = listener.GetContext();
            method = context.Request.HttpMethod;
            url = context.Request.RawUrl;
            authorization = context.Request.Headers["Authorization"];
            contentType = context.Request.ContentType;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        });
    }
}
