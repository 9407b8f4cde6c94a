/*
 * Builds an HTTP request preset from the stored orchestrator settings: the server address, Basic
 * credentials and a client certificate. Problems are reported through ErrorMessage rather than
 * thrown, and IsError just tests whether that message is non-empty.
 */
using static DiagramDesigner.Models.Globals;
using Newtonsoft.Json;
using System;
using System.Text;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner
{
    public class OrkestHttpRequest : Rest.HttpRequest
    {
        public bool IsError { get => ErrorMessage.Length > 0; }
        public string ErrorMessage { get; set; } = "";
        public string Server { get; set; } = "";

        public OrkestHttpRequest() : base()
        {
            bool validityPeriodEnable = ClassSystem.ToBoolean(Variables.OrkestrSetting["Main"]["OrkestrValidityPeriodEnable"]);
            DateTime validityPeriod = ClassSystem.ToDateTime(Variables.OrkestrSetting["Main"]["OrkestrValidityPeriod"], true);

            // When the validity period is enabled and has passed, the stored server, login and
            // password are blanked and saved. This request and every later one then stop at the
            // not-set-server error.
            if (validityPeriodEnable)
            {
                if (validityPeriod.Ticks < DateTime.Now.Ticks)
                {
                    Variables.OrkestrSetting["Main"]["OrkestServer"] = ClassSystem.ToBase64("");
                    Variables.OrkestrSetting["Main"]["OrkestLogin"] = ClassSystem.ToBase64("");
                    Variables.OrkestrSetting["Main"]["OrkestPassword"] = ClassSystem.Crypt("");
                    Variables.SaveOrkestrSetting();
                }
            }

            string s = ClassSystem.FromBase64(Variables.OrkestrSetting["Main"]["OrkestServer"]) ?? "";
            string l = ClassSystem.FromBase64(Variables.OrkestrSetting["Main"]["OrkestLogin"]) ?? "";
            string p = ClassSystem.Decrypt(Variables.OrkestrSetting["Main"]["OrkestPassword"]);

            if (s.Length > 0)
            {
                // Trailing slashes are removed, and a value that does not start with "http" gets
                // an https scheme put in front.
                s = s.TrimEnd('/');
                if (!s.StartsWith("http")) s = s.Insert(0, "https://");
            }

            // On either early return, Server stays empty and no Authorization or certificate is
            // set.
            if (s.Length == 0)
            {
                ErrorMessage = Languages.Properties.Resources.Orkest_NotSetServer;
                return;
            }

            if (l.Length == 0 || p.Length == 0)
            {
                ErrorMessage = Languages.Properties.Resources.Orkest_NotSetAuth;
                return;
            }

            this.Server = s;
            // The Basic header value is the Base64 of the UTF-8 text "login:password".
            string au = Convert.ToBase64String(Encoding.UTF8.GetBytes((l) + ":" + (p)));
            this.Authorization = "Basic " + au;

            this.ClientCertificate = ClassSystem.FindCertificate(Settings.Instance.CertificateThumbprint);
        }
    }
}
