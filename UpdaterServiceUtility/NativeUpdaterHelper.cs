/*
 * Declares the platform-invoke entry points into the native updater helper library and user32,
 * plus the structs, enums and callback delegate that their signatures need. Callers reach the
 * update check, download, install, cleanup, logging and policy queries through these static
 * externs. The one piece of managed state is the isCallFromSsp flag, which is process-wide and
 * shared by every caller.
 */
using System;
using System.Runtime.InteropServices;

namespace UpdaterServiceUtility
{
    /// <summary>
    /// NativeUpdaterHelper class exposes the native methods from Receiver Native Updater Library.
    /// </summary>
    public static class NativeUpdaterHelper
    {
        /// <summary>
        /// pCount is passed by reference so the native side can write a count back into the
        /// caller's variable.
        /// </summary>
        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int IsUpdateAvailable(ref int pCount, bool isCallFromSsp);

        /// <summary>
        /// The native side writes a pointer into the caller's IntPtr; the runtime does not marshal
        /// what it points to, so the caller must read that memory itself.
        /// </summary>
        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetAvailableUpdates(ref IntPtr ppICASessions);

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern uint IntiateDownloadCancellation();

        /// <summary>
        /// The log text is passed in only, as a null-terminated UTF-16 string.
        /// </summary>
        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void WriteUILog([MarshalAs(UnmanagedType.LPWStr), In] string log);

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern uint SetUpdaterCheckTimeAsCurrentTime();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool IsRemindMeAvailable();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern uint BootstrapUpdaterValidationImpl();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern uint InitiateUpdaterCheckCancellation();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void LockAutoUpdateTempFiles();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool IsPreviousAdminInstall();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool IsUserAdmin();

        /// <summary>
        /// With no CallingConvention set, these two use the DllImport default, which on Windows is
        /// the platform convention and matches StdCall on x86.
        /// </summary>
        [DllImport("ObrotroReceiverUpdaterHelper.dll")]
        public static extern bool DownloadUpdate(int iUpdaterIds, IntPtr hWnd);

        [DllImport("ObrotroReceiverUpdaterHelper.dll")]
        public static extern uint InstallUpdates(int iUpdaterType, IntPtr handleToWindow);

        /// <summary>
        /// CharSet.Auto binds to SendMessageW on Unicode Windows; the call blocks until the target
        /// window's procedure has handled the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, int wParam, IntPtr lParam);

        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error when
        /// this returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint msg, ChangeWindowMessageFilterExAction action, ref CHANGEFILTERSTRUCT changeInfo);

        /// <summary>
        /// The result stays a raw pointer, because CharSet does not convert return values of type
        /// IntPtr; the caller has to turn it into a string.
        /// </summary>
        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr GetSelectedUpdaterChannel();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool IsCWAActive();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool IsSelfServiceInActive();

        /// <summary>
        /// If the native side keeps the callback after this call returns, the caller must hold a
        /// reference to the delegate until StopProcessMonitor; otherwise the garbage collector may
        /// free it while native code still calls it. Pass a ProcessMonitorCallBack so the StdCall
        /// signature matches.
        /// </summary>
        [DllImport("ObrotroReceiverUpdaterHelper.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int StartProcessMonitor(Delegate callback);

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int StopProcessMonitor();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern uint UpdaterCleanUp();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool IsShowSFPolicyPopUp();

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern Models.AUTOUPDATE_STATE GetAutoUpdateState(IntPtr policyinfo);

        [DllImport("ObrotroReceiverUpdaterHelper.dll")]
        public static extern void SetDownloadStatus(UInt32 dwStatus);
        
        [DllImport("ObrotroReceiverUpdaterHelper.dll")]
        public static extern void SetInstallStatus(UInt32 dwStatus);

        public static bool isCallFromSsp;

        public static void SetIsCallFromSsp(bool isCallFromSsp)
        {
            // The assignment goes through the class name because the parameter has the same name
            // as the field and would otherwise shadow it.
            NativeUpdaterHelper.isCallFromSsp = isCallFromSsp;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct CHANGEFILTERSTRUCT
        {
            /// <summary>
            /// size must hold Marshal.SizeOf of this struct before ChangeWindowMessageFilterEx is
            /// called, because that API checks it; info is filled in by the call.
            /// </summary>
            public uint size;
            public MessageFilterInfo info;
        }

        /// <summary>
        /// The values match the MSGFLT_RESET, MSGFLT_ALLOW and MSGFLT_DISALLOW constants of
        /// ChangeWindowMessageFilterEx.
        /// </summary>
        public enum ChangeWindowMessageFilterExAction : uint
        {
            Reset = 0,
            Allow = 1,
            /// <summary>
            /// After a window disallows a message, it cannot allow it again via Allow
            /// </summary>
            DisAllow = 2
        }

        /// <summary>
        /// The values match the MSGFLTINFO codes that the API writes into CHANGEFILTERSTRUCT.info.
        /// </summary>
        public enum MessageFilterInfo : uint
        {
            None = 0,
            AlreadyAllowed = 1,
            AlreadyDisAllowed = 2,
            AllowedHigher = 3
        };

        /// <summary>
        /// StdCall here must match the convention the native library uses when it invokes the
        /// callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProcessMonitorCallBack(int parentId, int processId, bool isCreated);
    }
}
