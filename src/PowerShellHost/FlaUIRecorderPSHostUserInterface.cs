using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Text;

namespace PowerShellHost
{
    /// <summary>
    /// The host's user interface: output goes to the write callback, input (Read-Host, prompts,
    /// choices, credentials) is asked of the read callback.
    /// </summary>
    internal class FlaUIRecorderPSHostUserInterface : PSHostUserInterface
    {
        private readonly Action<HostEventArgs> readFunc;
        private readonly Action<HostEventArgs> writeFunc;
        private readonly FlaUIRecorderPSHostRawUserInterface rawUI;

        internal FlaUIRecorderPSHostUserInterface(Action<HostEventArgs> readFunc, Action<HostEventArgs> writeFunc)
        {
            this.readFunc = readFunc;
            this.writeFunc = writeFunc;
            rawUI = new FlaUIRecorderPSHostRawUserInterface(this);
        }

        public override PSHostRawUserInterface RawUI => rawUI;

        /// <summary>
        /// Asks the read callback; an unanswered read gives an empty line.
        /// </summary>
        internal string Read(string prompt)
        {
            var args = new HostEventArgs(prompt);
            readFunc?.Invoke(args);
            return args.Result ?? "";
        }

        private void Send(string text)
        {
            writeFunc?.Invoke(new HostEventArgs(text));
        }

        public override string ReadLine()
        {
            return Read("");
        }

        public override SecureString ReadLineAsSecureString()
        {
            return ToSecureString(Read(""));
        }

        private static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (char c in text) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        public override void Write(string value)
        {
            Send(value);
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            Send(value);
        }

        public override void WriteLine(string value)
        {
            Send(value + Environment.NewLine);
        }

        public override void WriteErrorLine(string value)
        {
            WriteLine(value);
        }

        // The same prefixes as the PowerShell console puts before these streams.
        public override void WriteDebugLine(string message)
        {
            WriteLine("DEBUG: " + message);
        }

        public override void WriteVerboseLine(string message)
        {
            WriteLine("VERBOSE: " + message);
        }

        public override void WriteWarningLine(string message)
        {
            WriteLine("WARNING: " + message);
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
            WriteLine(string.Format("{0}: {1} {2}%", record.Activity, record.StatusDescription, record.PercentComplete));
        }

        private void WriteHeader(string caption, string message)
        {
            if (!string.IsNullOrEmpty(caption)) WriteLine(caption);
            if (!string.IsNullOrEmpty(message)) WriteLine(message);
        }

        /// <summary>
        /// Asks for each field in turn; a SecureString field gets a secure answer, a credential field
        /// a credential, every other field the answer's text.
        /// </summary>
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            WriteHeader(caption, message);
            var result = new Dictionary<string, PSObject>();
            foreach (FieldDescription field in descriptions)
            {
                string label = string.IsNullOrEmpty(field.Label) ? field.Name : field.Label.Replace("&", "");
                if (field.ParameterTypeFullName == typeof(SecureString).FullName)
                {
                    result[field.Name] = new PSObject(ToSecureString(Read(label + ": ")));
                }
                else if (field.ParameterTypeFullName == typeof(PSCredential).FullName)
                {
                    result[field.Name] = new PSObject(PromptForCredential("", label, "", ""));
                }
                else
                {
                    result[field.Name] = new PSObject(Read(label + ": "));
                }
            }
            return result;
        }

        /// <summary>
        /// Shows the choices as the console does ("[Y] Yes  [N] No"); the answer may be the hot key,
        /// the label or the number of a choice. An empty or unknown answer takes the default.
        /// </summary>
        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            WriteHeader(caption, message);
            var line = new StringBuilder();
            for (int i = 0; i < choices.Count; i++)
            {
                line.AppendFormat("[{0}] {1}  ", HotKey(choices[i].Label), choices[i].Label.Replace("&", ""));
            }
            if (defaultChoice >= 0 && defaultChoice < choices.Count)
            {
                line.AppendFormat("(default is \"{0}\")", HotKey(choices[defaultChoice].Label));
            }
            string answer = Read(line.ToString().TrimEnd() + ": ").Trim();
            if (int.TryParse(answer, out int number) && number >= 0 && number < choices.Count) return number;
            for (int i = 0; i < choices.Count; i++)
            {
                string label = choices[i].Label.Replace("&", "");
                if (string.Equals(answer, HotKey(choices[i].Label), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(answer, label, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return defaultChoice;
        }

        /// <summary>
        /// The letter after '&amp;' in a choice label ("&amp;Yes" gives "Y"), else the first letter.
        /// </summary>
        private static string HotKey(string label)
        {
            int index = label.IndexOf('&');
            if (index >= 0 && index + 1 < label.Length) return label.Substring(index + 1, 1).ToUpperInvariant();
            return label.Length > 0 ? label.Substring(0, 1).ToUpperInvariant() : "";
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            return PromptForCredential(caption, message, userName, targetName, PSCredentialTypes.Default, PSCredentialUIOptions.Default);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            WriteHeader(caption, message);
            if (string.IsNullOrEmpty(userName)) userName = Read("User: ");
            SecureString password = ToSecureString(Read("Password for user " + userName + ": "));
            return new PSCredential(userName, password);
        }
    }
}
