/*
 * Starts an executable in the context of the logged-on user from a process that holds a different
 * token, then waits for it to exit. The user's token comes from a helper; the thread impersonates
 * that user, makes a primary copy of the token and passes it to CreateProcessAsUser. The finally
 * block closes every handle and reverts the impersonation. TokenAccess supplies the access mask
 * requested for the duplicated token.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UpdaterServiceUtility.Models;
using UtilityDotNet;

namespace UpdaterServiceUtility.ProcessLaunch
{
    /// <summary>
    /// LaunchProcess class launches a process in a particular user context
    /// </summary>
    public static class LaunchProcess
    {
        /// <summary>
        /// Method to launch a process in logged in user context
        /// </summary>
        public static bool LaunchProcessInLoggedInUserContext(string processFilePath, string arguments)
        {
            //Reference: http://pinvoke.net/default.aspx/advapi32/CreateProcessAsUser.html
            bool retVal = false;

            // Filled in by DuplicateTokenEx; it is declared outside the try, as is the process
            // information below, so the finally block can close the handles on every path.
            IntPtr duplicateTokenHandle = IntPtr.Zero;

            // Getting the Logged on User Token
            var ptrUserHandle = new CWAHelper().GetTokenOfLoggedOnUserUtil();

            ProcessInformation processInformation = new ProcessInformation();

            try
            {
                SecurityAttributes securityAttributes = new SecurityAttributes
                {
                    inheritHandle = false,
                    securityDescriptor = IntPtr.Zero
                };
                // The Win32 structure must carry its own size, which can only be measured once the
                // instance exists; the startup info's cb field below follows the same rule.
                securityAttributes.length = Marshal.SizeOf(securityAttributes);

                // Launching process in CurrentUserContext
                var startupInfo = new StartupInfo
                {
                    wShowWindow = 1
                };
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                // The new process runs with the executable's own folder as its working directory.
                string updaterDir = Path.GetDirectoryName(processFilePath);

                // Getting on the tokenAccess
                var requiredAccess = TokenAccess.GetAllTokenAccess();

                // retVal records whether impersonation started, and the finally block reverts only
                // in that case.
                retVal = AppLaunchApis.ImpersonateLoggedOnUser(ptrUserHandle);

                if (!retVal)
                    return false;

                // CreateProcessAsUser needs a primary token, so the user's token is duplicated as
                // TokenPrimary with the full access mask. On failure this returns false, and
                // cleanup still runs in finally.
                if (!AppLaunchApis.DuplicateTokenEx(ptrUserHandle, requiredAccess,
                                                        ref securityAttributes,
                                                        SecurityImpersonationLevel.SecurityImpersonation,
                                                        TokenType.TokenPrimary,
                                                        ref duplicateTokenHandle))
                    return false;

                // With a null application name the command line is parsed, so the path is quoted
                // to keep one with spaces whole.
                var processCreated = AppLaunchApis.CreateProcessAsUser(duplicateTokenHandle, null, "\"" + processFilePath + "\" " + arguments,
                                       ref securityAttributes,
                                       ref securityAttributes, false, 0,
                                       IntPtr.Zero, updaterDir, ref startupInfo, out processInformation);

                if (processCreated)
                {
                    // An infinite timeout: this blocks until the launched process exits.
                    AppLaunchApis.WaitForSingleObject(processInformation.hProcess, Constants.InfiniteTimeout);
                }
                // True means only that the process was created and has exited; its exit code is
                // not read.
                return processCreated;
            }
            catch (Exception )
            {
                // Any exception becomes a false result; the finally block still runs.
                return false;
            }
            finally
            {
                // These run on every path, including the early returns above.
                AppLaunchApis.CloseHandle(duplicateTokenHandle);
                AppLaunchApis.CloseHandle(ptrUserHandle);

                AppLaunchApis.CloseHandle(processInformation.hProcess);
                AppLaunchApis.CloseHandle(processInformation.hThread);

                //Revert to Service Token
                if (retVal)
                {
                    // Returns the thread to the calling process's own token.
                    AppLaunchApis.RevertToSelf();
                }
            }
        }
    }

    #region AccessToken

    public static class TokenAccess
    {
        const int StandardRightsRequired = 0xF0000;
        const int TokenAssignPrimary = 0x00000001;
        const int TokenDuplicate = 0x00000002;
        const int TokenImpersonate = 0x00000004;
        const int TokenQuery = 0x00000008;
        const int TokenQuerySource = 0x00000010;
        const int TokenAdjustPrivileges = 0x00000020;
        const int TokenAdjustGroups = 0x00000040;
        const int TokenAdjustDefault = 0x00000080;
        const int TokenAdjustSessionId = 0x00000100;

        /// <summary>
        /// ORs the standard required rights (0xF0000) with every token-specific right (0x1FF in
        /// total), giving 0xF01FF.
        /// </summary>
        public static UInt32 GetAllTokenAccess()
        {
            return StandardRightsRequired |
                   TokenAssignPrimary |
                   TokenDuplicate |
                   TokenImpersonate |
                   TokenQuery |
                   TokenQuerySource |
                   TokenAdjustPrivileges |
                   TokenAdjustGroups |
                   TokenAdjustDefault |
                   TokenAdjustSessionId;
        }
    }

    #endregion
}
