/*
 * Declares the Win32 structs, enums, and advapi32 and kernel32 imports used to start a process
 * under a user's token. DuplicateTokenEx turns an existing token into a primary one.
 * CreateProcessAsUser starts the process with that token and a StartupInfo, and fills a
 * ProcessInformation. WaitForSingleObject can wait on the process handle, and CloseHandle releases
 * each handle. ImpersonateLoggedOnUser switches the calling thread to a token's identity until
 * RevertToSelf switches it back.
 */
using System;
using System.Runtime.InteropServices;

namespace UpdaterServiceUtility.ProcessLaunch
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        /// <summary>
        /// CreateProcessAsUser opens both handles, and each must be closed with CloseHandle once it
        /// is no longer needed.
        /// </summary>
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SecurityAttributes
    {
        /// <summary>
        /// length must be set to the struct's size in bytes before the struct is passed by ref.
        /// </summary>
        public int length;
        public IntPtr securityDescriptor;
        public bool inheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct StartupInfo
    {
        /// <summary>
        /// cb must hold the struct's size before CreateProcessAsUser is called. CharSet.Auto
        /// marshals the strings as Unicode on Windows, matching the CharSet of the call itself.
        /// </summary>
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    public enum SecurityImpersonationLevel
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    public enum TokenType
    {
        /// <summary>
        /// Starts at 1 to match the native TOKEN_TYPE values. CreateProcessAsUser takes a primary
        /// token.
        /// </summary>
        TokenPrimary = 1,
        TokenImpersonation
    }

    /// <summary>
    /// advapi32 and kernel32 calls that launch a process with a user's token
    /// </summary>
    public static class AppLaunchApis
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool RevertToSelf();

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess,
            ref SecurityAttributes lpTokenAttributes, SecurityImpersonationLevel impersonationLevel,
            TokenType tokenType, ref IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            ref SecurityAttributes lpProcessAttributes, ref SecurityAttributes lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);

        /// <summary>
        /// Returns 0 once the handle is signalled, and another code on timeout or failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
