using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Rest
{
    /// <summary>
    /// An HTTP client for the orchestration and AI servers. Parameters (AddParam) go in the URL
    /// of a GET or DELETE and as a form in the body of a POST or PUT; fields (AddField) make the
    /// body multipart/form-data. Both are cleared after each request, so one object can send
    /// several requests. The connection goes through the program's proxy settings; an HTTP error
    /// status throws a WebException whose message holds the status and the server's reply.
    /// </summary>
    public class HttpRequest : IDisposable
    {
        readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();
        readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Milliseconds to wait for the connection and the reply.
        /// </summary>
        public int ConnectTimeout { get; set; } = 100000;

        /// <summary>
        /// Milliseconds to wait while the body is written or read.
        /// </summary>
        public int ReadWriteTimeout { get; set; } = 300000;

        /// <summary>
        /// Sets both timeouts, in milliseconds.
        /// </summary>
        public int Timeout
        {
            get => ConnectTimeout;
            set { ConnectTimeout = value; ReadWriteTimeout = value; }
        }

        /// <summary>
        /// The value of the Authorization header, e.g. "Basic ..."; empty sends none.
        /// </summary>
        public string Authorization { get; set; } = "";

        /// <summary>
        /// The certificate the client shows the server, or null.
        /// </summary>
        public X509Certificate2 ClientCertificate { get; set; }

        public void AddParam(string name, object value) => _params.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));

        public void AddField(string name, object value) => _fields.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));

        public HttpResponse Get(string url) => Send("GET", url);

        public HttpResponse Post(string url) => Send("POST", url);

        public HttpResponse Put(string url) => Send("PUT", url);

        public HttpResponse Delete(string url) => Send("DELETE", url);

        HttpResponse Send(string method, string url)
        {
            try
            {
                bool hasBody = method == "POST" || method == "PUT";
                if (!hasBody && _params.Count > 0)
                    url += (url.Contains("?") ? "&" : "?") + UrlEncode(_params);

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = ConnectTimeout;
                request.ReadWriteTimeout = ReadWriteTimeout;
                request.UserAgent = "DiagramDesigner";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Proxy = ProgramProxy.Setting.NoProxy ? null : ProgramProxy.Setting.GetWebProxy(request.RequestUri);
                if (!string.IsNullOrEmpty(Authorization))
                    request.Headers[HttpRequestHeader.Authorization] = Authorization;
                if (ClientCertificate != null)
                    request.ClientCertificates.Add(ClientCertificate);

                string requestText = "";
                if (hasBody)
                {
                    byte[] body;
                    if (_fields.Count > 0)
                    {
                        var boundary = "----------" + Guid.NewGuid().ToString("N");
                        request.ContentType = "multipart/form-data; boundary=" + boundary;
                        body = Multipart(boundary, _params.Concat(_fields));
                    }
                    else
                    {
                        request.ContentType = "application/x-www-form-urlencoded";
                        body = Encoding.UTF8.GetBytes(UrlEncode(_params));
                    }
                    requestText = string.Join("&", _params.Concat(_fields).Select(p => p.Key));
                    request.ContentLength = body.Length;
                    using (var stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }

                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                        return new HttpResponse(method, url, requestText, (int)response.StatusCode, ReadBody(response));
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
                {
                    string message;
                    using (errorResponse)
                        message = $"{(int)errorResponse.StatusCode} - {errorResponse.StatusDescription}: {ReadBody(errorResponse)}";
                    throw new WebException(message, ex, ex.Status, null);
                }
            }
            finally
            {
                _params.Clear();
                _fields.Clear();
            }
        }

        static string ReadBody(HttpWebResponse response)
        {
            var charset = string.IsNullOrEmpty(response.CharacterSet) ? null : response.CharacterSet;
            Encoding encoding;
            try
            {
                encoding = charset == null ? Encoding.UTF8 : Encoding.GetEncoding(charset);
            }
            catch (ArgumentException)
            {
                encoding = Encoding.UTF8;
            }

            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, encoding))
                return reader.ReadToEnd();
        }

        static string UrlEncode(IEnumerable<KeyValuePair<string, string>> values) =>
            string.Join("&", values.Select(p => Uri.EscapeDataString(p.Key) + "=" + EscapeLong(p.Value ?? "")));

        // Uri.EscapeDataString refuses very long strings on .NET Framework, so they go in parts.
        static string EscapeLong(string value)
        {
            const int chunk = 32000;
            if (value.Length <= chunk)
                return Uri.EscapeDataString(value);

            var sb = new StringBuilder();
            int i = 0;
            while (i < value.Length)
            {
                int length = Math.Min(chunk, value.Length - i);
                // A surrogate pair is not split between two parts.
                if (i + length < value.Length && char.IsHighSurrogate(value[i + length - 1]))
                    length--;
                sb.Append(Uri.EscapeDataString(value.Substring(i, length)));
                i += length;
            }
            return sb.ToString();
        }

        static byte[] Multipart(string boundary, IEnumerable<KeyValuePair<string, string>> fields)
        {
            var sb = new StringBuilder();
            foreach (var field in fields)
            {
                sb.Append("--").Append(boundary).Append("\r\n");
                sb.Append("Content-Disposition: form-data; name=\"").Append(field.Key).Append("\"\r\n\r\n");
                sb.Append(field.Value).Append("\r\n");
            }
            sb.Append("--").Append(boundary).Append("--\r\n");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public void Dispose()
        {
            _params.Clear();
            _fields.Clear();
        }
    }

    /// <summary>
    /// The reply of a request that succeeded.
    /// </summary>
    public class HttpResponse
    {
        readonly string _method;
        readonly string _url;
        readonly string _requestText;

        internal HttpResponse(string method, string url, string requestText, int statusCode, string body)
        {
            _method = method;
            _url = url;
            _requestText = requestText;
            _statusCode = statusCode;
            _body = body;
        }

        readonly int _statusCode;
        readonly string _body;

        public override string ToString() => _body;

        /// <summary>
        /// The body; the request and the reply are also added to the log file, when one is given.
        /// </summary>
        public string ToString(string logFile)
        {
            if (!string.IsNullOrEmpty(logFile))
            {
                try
                {
                    File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {_method} {_url} [{_requestText}] => {_statusCode}: {_body}{Environment.NewLine}", Encoding.UTF8);
                }
                catch
                {
                }
            }
            return _body;
        }

        /// <summary>
        /// For a request whose reply is not needed: the reply was already read and closed.
        /// </summary>
        public void None()
        {
        }
    }
}
