/*
 * Declares user32 SendMessageTimeout, the WM_COPYDATA message number, the COPYDATASTRUCT that
 * carries its payload, and the flags that decide how the call waits on a busy target window.
 */
using System;
using System.Runtime.InteropServices;

namespace UpdaterServiceUtility
{
    /// <summary>
    /// Win32 window message calls used to send data to the updater window
    /// </summary>
    public static class WinApi
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// cbData is the byte count of the block at lpData, which must stay valid until the
            /// send returns.
            /// </summary>
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        public enum Messages : uint
        {
            WM_COPYDATA = 0x004A
        }

        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam,
            SendMessageTimeoutFlags fuFlags, uint uTimeout, out int lpdwResult);
    }
}
