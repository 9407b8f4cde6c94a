using System;
using System.IO;
using System.Net;

namespace PSHelpers
{
    /// <summary>
    /// Web client of the project's web links: downloads through the program's proxy setting and
    /// reports a failure in IsError, StatusCode and ErrorString instead of throwing. Internal, so
    /// that it does not stand beside the robot's PSHelpers.dll, which the runspace loads, for scripts.
    /// </summary>
    internal class ClassWebClient : WebClient
    {
        public bool IsError { get; private set; } = false;

        /// <summary>
        /// The HTTP status of a failed download, 0 when no answer came (name not found, timeout).
        /// </summary>
        public int StatusCode { get; private set; } = 0;

        public string ErrorString { get; private set; } = "";

        public static ClassWebClient Create()
        {
            // Servers that accept only TLS 1.2 refuse the older default protocols of .NET Framework.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            return new ClassWebClient() { UseDefaultCredentials = true };
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Proxy = ProgramProxy.Setting.NoProxy ? null : ProgramProxy.Setting.GetWebProxy(address);
            return request;
        }

        public void MyDownloadFile(string url, string fileName)
        {
            IsError = false;
            StatusCode = 0;
            ErrorString = "";
            // The download goes to a temporary file first, so a failed one leaves the old file in
            // place.
            string tempFile = Path.GetTempFileName();
            try
            {
                DownloadFile(url, tempFile);
                File.Copy(tempFile, fileName, true);
            }
            catch (WebException ex)
            {
                IsError = true;
                if (ex.Response is HttpWebResponse response) StatusCode = (int)response.StatusCode;
                ErrorString = ex.Message;
            }
            catch (Exception ex)
            {
                IsError = true;
                ErrorString = ex.Message;
            }
            finally
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }
}
