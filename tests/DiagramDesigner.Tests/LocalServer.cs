using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rest;
using Xunit;

namespace DiagramDesigner.Tests
{
    /// <summary>
    /// The orchestration client's transport against a server the test starts on 127.0.0.1; the
    /// program's own proxy setting says "no proxy", so the requests go straight to it.
    /// </summary>
    public class HttpRequestTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string server;
        private string method, url, authorization, contentType, body;

        public HttpRequestTests()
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
        private Task Answer(int status, string reply) => Task.Run(() =>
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

        [Fact]
        public void Get_SendsTheParametersInTheUrlWithTheAuthorization_AndReturnsTheReply()
        {
            var answered = Answer(200, "{\"robot\":\"Отчёт\"}");
            using (var http = new HttpRequest { Authorization = "Basic cm9ib3Q6cHc=" })
            {
                http.AddParam("robot_guid", "a b&c");
                string reply = http.Get(server + "api/robot").ToString();

                answered.Wait();
                Assert.Equal("{\"robot\":\"Отчёт\"}", reply);
                Assert.Equal("GET", method);
                Assert.Equal("/api/robot?robot_guid=a%20b%26c", url);
                Assert.Equal("Basic cm9ib3Q6cHc=", authorization);
            }
        }

        [Fact]
        public void Post_SendsParametersAsAFormAndWithFieldsAsMultipart_ClearingThemAfterEachRequest()
        {
            using (var http = new HttpRequest())
            {
                var answered = Answer(200, "ok");
                http.AddParam("name", "x=1");
                http.Post(server + "api/asset").None();
                answered.Wait();
                Assert.Equal("application/x-www-form-urlencoded", contentType);
                Assert.Equal("name=x%3D1", body);

                answered = Answer(200, "ok");
                http.AddField("text", "hello");
                http.Put(server + "api/asset").None();
                answered.Wait();
                Assert.Equal("PUT", method);
                Assert.StartsWith("multipart/form-data; boundary=", contentType);
                Assert.Contains("name=\"text\"\r\n\r\nhello\r\n", body);
                Assert.DoesNotContain("name=\"name\"", body);
            }
        }

        [Fact]
        public void ErrorStatus_ThrowsWithTheStatusAndTheServersReply()
        {
            var answered = Answer(404, "task not found");
            using (var http = new HttpRequest())
            {
                var error = Assert.Throws<WebException>(() => http.Delete(server + "api/task/1"));
                answered.Wait();
                Assert.Equal("DELETE", method);
                Assert.Equal("404 Not Found: task not found", error.Message);
            }
        }
    }
}
