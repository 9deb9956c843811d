/*
 * Groups file-system cleanup and window-messaging helpers. CleanCommonDownloadedBinariesFolder
 * derives the shared download folder from RegistryValues and removes it through DeleteDirectory.
 * SendUpdaterMessage copies a COPYDATASTRUCT into unmanaged memory and sends it as WM_COPYDATA
 * with a timeout.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UpdaterServiceUtility.Models;

namespace UpdaterServiceUtility
{
    /// <summary>
    /// Utility class
    /// </summary>
    public class Utility : IUtility
    {
        #region Public Methods

        /// <summary>
        /// Method to  delete a directory path recursively
        /// </summary>
        public bool DeleteDirectory(string directoryPath)
        {
            try
            {
                // Check if directory exist
                if (Directory.Exists(directoryPath))
                {
                    // Delete all files recursively
                    var files = Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories).ToList();
                    // Files are deleted one by one before the tree is removed; if any delete
                    // throws, the method returns false, and the files already removed stay
                    // removed.
                    files.ForEach(f =>
                    {
                        File.Delete(f);
                    });

                    // Delete directory tree
                    Directory.Delete(directoryPath, true);
                }

                // A directory that does not exist also counts as success.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Cleans the ObrotroReceiver folder under userprofile after every successful update.
        /// </summary>
        public void CleanCommonDownloadedBinariesFolder()
        {
            var regValues = new RegistryValues();
            var defaultTempFilesDownloadFolder = Constants.DownloadedBinariesFolder;

            //Let's get the update binaries folder.
            var updateBinaries = regValues.GetUpdateBinariesFolderPath();
            // The binaries path ends in a fresh GUID folder, so its parent is taken:
            // ...\UpdaterBinaries\<guid> becomes ...\UpdaterBinaries, and the folder deleted is
            // ...\UpdaterBinaries\<DownloadedBinariesFolder>.
            var updateFolder = Path.GetDirectoryName(updateBinaries);
            var updateBinariesFolder = Path.Combine(updateFolder,
                defaultTempFilesDownloadFolder);
            
            DeleteDirectory(updateBinariesFolder);
        }

        #endregion

        #region Share Memory between CWA processes to get the latest status

        /// <summary>
        /// Copies a struct into newly allocated unmanaged memory; the caller owns the block and
        /// must release it with Marshal.FreeHGlobal.
        /// </summary>
        IntPtr IntPtrAlloc<T>(T param)
        {
            IntPtr retval = Marshal.AllocHGlobal(Marshal.SizeOf(param));
            Marshal.StructureToPtr(param, retval, false);
            return retval;
        }

        /// <summary>
        /// Method to send the copy data message to the updater window
        /// </summary>
        public int SendUpdaterMessage(IntPtr hWnd, int Msg, int wParam, ref WinApi.COPYDATASTRUCT copydata)
        {
            // The unmanaged copy only has to live while the synchronous send runs, so it is freed
            // in finally as soon as the call returns.
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(copydata));
            try
            {
                Marshal.StructureToPtr(copydata, lParam, false);
                return SendUpdaterMessage(hWnd, Msg, wParam, lParam);
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
            }
        }

        public int SendUpdaterMessage(IntPtr hWnd, int Msg, int wParam, IntPtr lParam)
        {
            int result = -1;
            // SMTO_ABORTIFHUNG makes the call return early when the target is hung; otherwise it
            // waits at most SENDMESSAGE_TIMEOUT. The value returned is the reply that the
            // receiving window's handler wrote into result.
            WinApi.SendMessageTimeout(hWnd,
                (uint)WinApi.Messages.WM_COPYDATA,
                (IntPtr)wParam, lParam,
                WinApi.SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, Constants.SENDMESSAGE_TIMEOUT, out result);
            return result;
        }
        #endregion
    }
}
