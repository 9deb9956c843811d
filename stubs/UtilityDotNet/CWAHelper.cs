// Stand-in for CWAHelper of UtilityDotNet, another product's library that is not to be had:
// only the member this project calls. It hands back a token of the logged-on user, here the
// user running this process, through the Windows token call (the native stand-in off Windows).
using System;
using System.Runtime.InteropServices;

namespace UtilityDotNet
{
    public class CWAHelper
    {
        private const uint TokenAllAccess = 0xF01FF;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        public IntPtr GetTokenOfLoggedOnUserUtil()
        {
            return OpenProcessToken(GetCurrentProcess(), TokenAllAccess, out var token) ? token : IntPtr.Zero;
        }
    }
}
