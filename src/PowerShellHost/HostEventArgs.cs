using System;

namespace PowerShellHost
{
    /// <summary>
    /// One read or write of the host's user interface: the text written (or the prompt shown) and,
    /// for a read, the answer that the callback gives back.
    /// </summary>
    internal class HostEventArgs : EventArgs
    {
        public HostEventArgs(string text)
        {
            Text = text ?? "";
        }

        public string Text { get; }

        /// <summary>
        /// Set by the read callback; left null, the read gets an empty answer.
        /// </summary>
        public string Result { get; set; } = null;
    }
}
