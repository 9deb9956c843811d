using System;

namespace UpdaterServiceUtility
{
    /// <summary>
    /// UpdaterHelper class exposes the native methods from Receiver Native Updater Library.
    /// </summary>
    public class UpdaterHelper : IUpdaterHelper
    {
        /// <summary>
        /// WriteUILog method invokes Native updater api to write the logs
        /// </summary>
        public void WriteUILog(string log)
        {
            // Thin wrapper so callers can depend on IUpdaterHelper and substitute it in tests
            // instead of calling the static P/Invoke class.
            NativeUpdaterHelper.WriteUILog(log);
        }

        public Models.AUTOUPDATE_STATE GetAutoUpdateState(IntPtr policyinfo)
        {
            return NativeUpdaterHelper.GetAutoUpdateState(policyinfo);
        }

        /// <summary>
        /// SetUpdaterCheckTimeAsCurrentTime invokes Native updater api to set AU check time as current time.
        /// </summary>
        public uint SetUpdaterCheckTimeAsCurrentTime()
        {
            return NativeUpdaterHelper.SetUpdaterCheckTimeAsCurrentTime();
        }

        /// <summary>
        /// Updater cleanUp method invokes Native updater api to clean up updater processes
        /// </summary>
        public uint UpdaterCleanUp()
        {
            return NativeUpdaterHelper.UpdaterCleanUp();
        }

        
        /// <summary>
        /// IsUserAdmin method invokes Native updater api to check if the current user is admin or not.
        /// </summary>
        public Boolean IsUserAdmin()
        {
            return NativeUpdaterHelper.IsUserAdmin();
        }

        /// <summary>
        /// IsShowSFPolicyPopUp method invokes Native updater api to check if the policy pop-up should be shown.
        /// </summary>
        public Boolean IsShowSFPolicyPopUp()
        {
            return NativeUpdaterHelper.IsShowSFPolicyPopUp();
        }

        /// <summary>
        /// IsPreviousAdminInstall invokes Native updater api to check if current receiver install has admin privilege
        /// </summary>
        public Boolean IsPreviousAdminInstall()
        {
            return NativeUpdaterHelper.IsPreviousAdminInstall();
        }

        /// <summary>
        /// Sets the process-wide static on NativeUpdaterHelper, not state of this instance.
        /// </summary>
        public void SetIsCallFromSsp(Boolean isCallFromSsp)
        {
           NativeUpdaterHelper.SetIsCallFromSsp(isCallFromSsp);
        }
    }
}
