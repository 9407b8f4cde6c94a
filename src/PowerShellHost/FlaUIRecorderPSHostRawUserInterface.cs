using System;
using System.Management.Automation.Host;

namespace PowerShellHost
{
    /// <summary>
    /// The host's console settings. There is no console window: sizes, colours and the title are
    /// kept as scripts set them, a key is read through the read callback, and there is no screen
    /// buffer to read or draw.
    /// </summary>
    internal class FlaUIRecorderPSHostRawUserInterface : PSHostRawUserInterface
    {
        private readonly FlaUIRecorderPSHostUserInterface ui;

        internal FlaUIRecorderPSHostRawUserInterface(FlaUIRecorderPSHostUserInterface ui)
        {
            this.ui = ui;
        }

        public override ConsoleColor ForegroundColor { get; set; } = ConsoleColor.Gray;

        public override ConsoleColor BackgroundColor { get; set; } = ConsoleColor.Black;

        public override Coordinates CursorPosition { get; set; }

        public override Coordinates WindowPosition { get; set; }

        public override int CursorSize { get; set; } = 25;

        // Formatting (Out-String, Format-Table) wraps its text at the buffer width.
        public override Size BufferSize { get; set; } = new Size(120, 3000);

        public override Size WindowSize { get; set; } = new Size(120, 50);

        public override Size MaxWindowSize => BufferSize;

        public override Size MaxPhysicalWindowSize => BufferSize;

        public override string WindowTitle { get; set; } = "";

        // Keys come only through the read callback, which is asked when a key is read.
        public override bool KeyAvailable => false;

        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            string answer = ui.Read("");
            char c = answer.Length > 0 ? answer[0] : '\r';
            return new KeyInfo(char.ToUpperInvariant(c), c, default(ControlKeyStates), (options & ReadKeyOptions.IncludeKeyUp) == 0);
        }

        public override void FlushInputBuffer()
        {
            // Nothing is buffered: each read asks the callback.
        }

        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            throw new NotSupportedException("This host has no screen buffer.");
        }

        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
            throw new NotSupportedException("This host has no screen buffer.");
        }

        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
            throw new NotSupportedException("This host has no screen buffer.");
        }

        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
            throw new NotSupportedException("This host has no screen buffer.");
        }
    }
}
