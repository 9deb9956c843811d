using System;

namespace UpdaterServiceUtility
{
    /// <summary>
    /// IUpdaterHelper interface of the native methods from Receiver Native Updater Library.
    /// </summary>
    public interface IUpdaterHelper
    {
        void WriteUILog(string log);
        Models.AUTOUPDATE_STATE GetAutoUpdateState(IntPtr policyinfo);
        uint SetUpdaterCheckTimeAsCurrentTime();
        uint UpdaterCleanUp();
        Boolean IsUserAdmin();
        Boolean IsShowSFPolicyPopUp();
        Boolean IsPreviousAdminInstall();
        void SetIsCallFromSsp(Boolean isCallFromSsp);
    }
}
