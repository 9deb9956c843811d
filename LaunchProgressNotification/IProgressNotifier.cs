/*
 * Declares the COM contract through which the native launcher reports each launch, identified by
 * its transactionID, and passes a native function pointer. With an IUnknown interface, the
 * declaration order sets the vtable that native callers rely on.
 */
using System;
using System.Runtime.InteropServices;

namespace LaunchProgressNotification
{
    /// <summary>
    /// The COM interface through which the native launcher drives the progress toasts.
    /// </summary>
    [Guid("0D7E1F3A-5B8C-4E2D-9A61-3C4F2B7E8D15")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IProgressNotifier
    {
        void NotifyLaunch(string transactionID, string resourceName, string iconPath);

        void UpdateProgress(string transactionID, string message, int progressBarValue);

        void NotifyLaunchComplete(string transactionID);

        void NotifyLaunchError(string transactionID, string errorMessage);

        void EnableDisableAbort(string transactionID, bool isEnabled);

        void RegisterLaunchAbortHandler(IntPtr functionPtr);
    }
}
