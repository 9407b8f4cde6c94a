using System.Runtime.InteropServices;

namespace DiagramDesigner
{
    /// <summary>
    /// The state of a key at this moment, whatever window has the keyboard.
    /// </summary>
    internal static class KeyboardHelpers
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        internal static bool IsKeyPushedDown(System.Windows.Forms.Keys key)
        {
            return (GetAsyncKeyState((int)key) & 0x8000) != 0;
        }
    }
}
