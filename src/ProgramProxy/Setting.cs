/*
 * Keeps process-wide proxy settings in static properties and stores them in an INI file under a
 * single "Main" section. Initialize runs once: it takes the file path from Paths and loads the
 * file, and a missing or unreadable file is rewritten with defaults. SaveSetting writes the
 * current property values back, with the username Base64-encoded and the password protected by
 * DPAPI. GetWebProxy turns the settings into an IWebProxy for a target address and initializes
 * lazily if needed. Callers change properties, then call SaveSetting to persist them.
 */
using IniParser;
using MainHelpers;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;

namespace ProgramProxy
{
    public static class Setting
    {
        private static string FileProxy = "";

        public static void Initialize()
        {
            if (IsInitialized)
                return;

            // FileProxy must be assigned before LoadSetting, since both LoadSetting and
            // SaveSetting read it.
            FileProxy = Paths.FileProxy;

            LoadSetting();

            IsInitialized = true;

            try
            {
                // Gives the system default proxy the current logon credentials; any exception is
                // ignored so initialization still completes.
                WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            catch
            {
            }

            FileLog = Path.Combine(Paths.PathLog, "proxy.log");
        }

        private static void LoadSetting()
        {
            try
            {
                // Defaults are applied first, so a missing file ends up holding them once
                // SaveSetting writes them out below.
                DefaultSetting();

                if (!File.Exists(FileProxy))
                {
                    SaveSetting();
                    return;
                }

                var data = new IniParser.Model.IniData();

                FileIniDataParser parser = new FileIniDataParser();
                data = parser.ReadFile(FileProxy, Encoding.UTF8);

                // Every key must exist and parse; bool.Parse accepts the "True"/"False" text that
                // bool.ToString writes. A missing key or a value such as Port=abc throws, and the
                // catch resets all values, including any already read.
                NoProxy = bool.Parse(data["Main"]["NoProxy"]);
                SystemProxy = bool.Parse(data["Main"]["SystemProxy"]);
                ManualProxy = bool.Parse(data["Main"]["ManualProxy"]);

                Address = data["Main"]["Address"];
                Port = Int32.Parse(data["Main"]["Port"]);
                Type = Int32.Parse(data["Main"]["Type"]);

                Authentication = bool.Parse(data["Main"]["Authentication"]);
                // FromBase64 returns the raw text when it is not Base64, so a plain username still
                // loads. Decrypt returns "" on failure, so an unreadable password becomes empty
                // without a reset.
                Username = FromBase64(data["Main"]["Username"]);
                Password = Decrypt(data["Main"]["Password"]);
            }
            catch
            {
                // Clears values that were partly assigned before the failure, then overwrites the
                // bad file.
                DefaultSetting();
                SaveSetting();
            }
        }

        private static void DefaultSetting()
        {
            NoProxy = false;
            SystemProxy = true;
            ManualProxy = false;

            Address = "";
            Port = 0;
            Type = 0;

            Authentication = false;
            Username = "";
            Password = "";
        }

        /// <summary>
        /// Write errors are swallowed, so callers get no sign that the file was not saved.
        /// </summary>
        public static void SaveSetting()
        {
            try
            {
                var data = new IniParser.Model.IniData();

                data["Main"]["NoProxy"] = NoProxy.ToString();
                data["Main"]["SystemProxy"] = SystemProxy.ToString();
                data["Main"]["ManualProxy"] = ManualProxy.ToString();

                data["Main"]["Address"] = Address;
                data["Main"]["Port"] = Port.ToString();
                data["Main"]["Type"] = Type.ToString();

                data["Main"]["Authentication"] = Authentication.ToString();
                data["Main"]["Username"] = ToBase64(Username);
                // Crypt returns "" if protection fails, so an empty password is stored in that
                // case.
                data["Main"]["Password"] = Crypt(Password);

                FileIniDataParser parser = new FileIniDataParser();
                parser.WriteFile(FileProxy, data, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static string ToBase64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private static string FromBase64(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Encodes the text as UTF-16 and protects it with LocalMachine scope, so it can be read
        /// back only on the same machine. The result is Base64. Decrypt must use the same encoding
        /// and entropy.
        /// </summary>
        public static string Crypt(string text)
        {
            try
            {
                byte[] crypt = ProtectedData.Protect(Encoding.Unicode.GetBytes(text), s_additionalEntropy, DataProtectionScope.LocalMachine);

                string textCrypt = Convert.ToBase64String(crypt);

                return textCrypt;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reverses Crypt. Input that is not Base64, or that was protected on another machine or
        /// with other entropy, yields "".
        /// </summary>
        public static string Decrypt(string text)
        {
            try
            {
                byte[] crypt = Convert.FromBase64String(text);
                byte[] buffer = ProtectedData.Unprotect(crypt, s_additionalEntropy, DataProtectionScope.LocalMachine);

                return Encoding.Unicode.GetString(buffer);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The Uri constructor throws for a relative or malformed string before the try block in
        /// the Uri overload is reached.
        /// </summary>
        public static IWebProxy GetWebProxy(string address) => GetWebProxy(new Uri(address));

        /// <summary>
        /// Returns null when no proxy applies, when the manual Type is not 0, or when building the
        /// proxy fails; callers should treat null as a direct connection. With SystemProxy false
        /// a manual proxy is returned for Type 0 unless NoProxy is set.
        /// </summary>
        public static IWebProxy GetWebProxy(Uri address)
        {
            if (!IsInitialized)
                Initialize();

            IWebProxy proxy = null;

            try
            {
                if (SystemProxy)
                {
                    // GetProxy returns the target itself when no proxy applies. The string
                    // comparison detects this, and proxy then stays null.
                    Uri proxyServer = WebRequest.DefaultWebProxy.GetProxy(address);
                    if (address.ToString() != proxyServer.ToString())
                    {
                        WebProxy proxy2 = new WebProxy(proxyServer);
                        // Credentials embedded as "user:pass" in the proxy URI are split at the
                        // first colon, so the password may contain colons. A bare "user" gives one
                        // part and no credentials.
                        string[] userInfo = proxyServer.UserInfo.Split(new char[] { ':' }, 2);
                        if (userInfo.Length == 2)
                        {
                            proxy2.Credentials = new NetworkCredential(userInfo[0], userInfo[1]);
                        }
                        proxy = proxy2;
                    }
                }
                else if (!NoProxy)
                {
                    // Manual proxy settings
                    if (Type == 0)
                    {
                        // Any exception thrown while building this proxy is caught below and
                        // results in null.
                        WebProxy proxy3 = new WebProxy(Address, Port);

                        // Authentication
                        if (Authentication)
                        {
                            proxy3.Credentials = new NetworkCredential(Username, Password);
                        }

                        proxy = proxy3;
                    }
                }
            }
            catch
            {
            }

            return proxy;
        }

        /// <summary>
        /// These initializers apply only until LoadSetting runs; DefaultSetting then sets
        /// SystemProxy to true.
        /// </summary>
        public static bool NoProxy { get; set; } = false;
        public static bool SystemProxy { get; set; } = false;
        public static bool ManualProxy { get; set; } = false;

        public static string Address { get; set; } = "";
        public static int Port { get; set; } = 0;
        public static int Type { get; set; } = 0;

        public static bool Authentication { get; set; } = false;
        public static string Username { get; set; } = "";
        public static string Password { get; set; } = "";

        private static bool IsInitialized = false;
        private static string FileLog = "";
        /// <summary>
        /// Crypt and Decrypt must share these bytes. Changing them makes every stored password
        /// decrypt to "".
        /// </summary>
        private static byte[] s_additionalEntropy = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07 };
    }

}
