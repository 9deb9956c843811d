/*
 * Declares deleting a folder, cleaning the shared download folder, and sending a window message
 * with either a COPYDATASTRUCT or a raw lParam.
 */
using System;

namespace UpdaterServiceUtility
{
    /// <summary>
    /// IUtility interface
    /// </summary>
    public interface IUtility
    {
        bool DeleteDirectory(string directoryPath);
        void CleanCommonDownloadedBinariesFolder();
        int SendUpdaterMessage(IntPtr hWnd, int Msg, int wParam, ref WinApi.COPYDATASTRUCT copydata);
        int SendUpdaterMessage(IntPtr hWnd, int Msg, int wParam, IntPtr lParam);
    }
}
