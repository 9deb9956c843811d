using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ConfigurationWizard
{
    static class Program
    {
        /// <summary>
        /// Sets up tracing to a log file in the temp folder.
        /// </summary>
        private static void InitializeTrace()
        {
            //Clearing past configurations
            System.Diagnostics.Trace.Listeners.Clear();

            // The log is named after the executable and placed in the temp folder. For example,
            // Wizard.exe becomes %TEMP%\Wizard.txt. If the name has no ".exe", the path is left
            // unchanged.
            string logFile = Path.Combine(Path.GetTempPath(), AppDomain.CurrentDomain.FriendlyName);
            logFile = logFile.Replace(".exe", ".txt");

            System.Diagnostics.TextWriterTraceListener traceListener = new System.Diagnostics.TextWriterTraceListener(logFile);

            // Set up how the trace listener will identify itself in the trace log.
            traceListener.Name = "Logger";

            // Set the options for the TraceListener to include the date and time.
            traceListener.TraceOutputOptions = System.Diagnostics.TraceOptions.DateTime | System.Diagnostics.TraceOptions.ThreadId;

            // Add the trace listener to the Listeners collection for the default trace.
            System.Diagnostics.Trace.Listeners.Add(traceListener);

            // Turn on AutoFlush.
            System.Diagnostics.Trace.AutoFlush = true;
            System.Diagnostics.Trace.WriteLine("logFile = " + logFile);
        }


        /// <summary>
        /// Gets Installation status from the registry and returns if it is finished or not.
        /// </summary>
        /// <returns>returns true if installation is fihisehd</returns>
        private static bool IsInstallationFinished()
        {
            bool isFinished = false;
            try
            {
                // read installation status from HKCU path
                RegistryKey regFlag = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Installer");
                string finishFlag = (string)regFlag.GetValue("IsFinished");
                    
                // Only the exact, case-sensitive string "true" counts as finished.
                if (finishFlag.Equals("true"))
                {
                    isFinished = true;
                }

                regFlag.Close();
            }

            catch (Exception ex)
            {
                // Writing expection to debug logs
                System.Diagnostics.Trace.WriteLine(ex, "IsInstallationFinished throws exception");
                // Any failure, such as a missing key (regFlag is null) or a non-string value,
                // counts as finished.
                isFinished = true;
            }

            return isFinished;
        }

        /// <summary>
        /// This method is used to Check if admin has already configured
        /// store using ADMX/BEACON/GPO policies. If yes we do not show
        /// Add App/Add Account window.
        /// </summary>
        /// <returns>bool</returns>
        private static bool ShowAddAccWindow()
        {
            // This is the First thing to check. If the storefront are configured, we just return false
            // and leave as-it-is.
            if (IsStorefrontPolicyAvailable())
            {
                System.Diagnostics.Trace.WriteLine("ShowAddAccWindow: IsStorefrontPolicyAvailable() is true");
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method is used to check if Admin Policies are set for storefronts
        /// shows the add app/add account window only if this is not none.
        /// This policy is same in both ADMX and BEACON channel.
        /// </summary>
        /// <returns></returns>
        private static bool IsStorefrontPolicyAvailable()
        {
             // MaxValue marks "no session id". If the native call fails or yields MaxValue, only
             // the log message differs. The registry path below is still built from rdpSessID.
             uint rdpSessID = uint.MaxValue;

            // Comparing check for MaxValue to return our specialized error
            // condition/codepath...
            if ((NativeMethods.ProcessIdToSessionId(
                        NativeMethods.GetProcessId(
                            NativeMethods.GetCurrentProcess()),
                        out rdpSessID)) && (rdpSessID < uint.MaxValue))
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Current SessionId: {0}",
                            rdpSessID.ToString()));
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("Failed to return session id!!!");
            }

            // The session id is part of the path. For example, session 2 gives
            // SOFTWARE\Policies\...\2\User\Receiver.
            using (RegistryKey regUserPolicy = Registry.CurrentUser.OpenSubKey(
                string.Format("SOFTWARE\\Policies\\Obrotro\\{0}\\User\\Receiver",
                                        rdpSessID)))
            {
                if ((null != regUserPolicy))
                {
                    Object StorefrontsPolicy = regUserPolicy.GetValue("Storefronts");

                    // Any kind of value counts as set when its text is not empty, a DWORD included.
                    if (StorefrontsPolicy != null && (false == string.IsNullOrEmpty(Convert.ToString(StorefrontsPolicy))))
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("IsStorefrontPolicyAvailable is set to true. Location SOFTWARE\\Policies\\Obrotro\\{0}\\User\\Receiver", rdpSessID));
                        return true;
                    }
                }
            }

            using (RegistryKey regUserPolicy = Registry.CurrentUser.OpenSubKey(@"Software\Policies\Obrotro\Receiver\Sites"))
            {
                if ((null != regUserPolicy))
                {
                    // Only store0 through store9 are checked. The first non-empty one is enough to
                    // report a policy.
                    for (int i = 0; i < 10; i++)
                    {
                        String item = String.Format("store{0}", i);
                        if (!string.IsNullOrEmpty(Convert.ToString(regUserPolicy.GetValue(item))))
                        {
                            System.Diagnostics.Trace.WriteLine("IsStorefrontPolicyAvailable is set to true. Location HKCU\\Software\\Policies\\Obrotro\\Receiver\\Sites ");
                            return true;
                        }
                    }
                }
            }

            System.Diagnostics.Trace.WriteLine("IsStorefrontPolicyAvailable is set to false");

            return false;
        }

        /// <summary>
        /// This mehtod is to check If Install time store parameters are configured
        /// the location for store parameters is HKLM\Software\Obrotro\Dazzle\Sites.
        /// </summary>
        /// <returns></returns>
        private static bool IsInstallTimeStoreConfigured()
        {
            // Machine-wide key under HKLM, unlike the per-user HKCU keys read for policy.
            using (RegistryKey regMachinePolicy = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\Dazzle\Sites"))
            {
                if (null != regMachinePolicy)
                {
                    Object configVal = regMachinePolicy.GetValue("ConfigId");

                    // ConfigId must be a string value longer than two characters. For example,
                    // "abc" passes and "ab" does not. Only then are the store entries checked.
                    if ((null != configVal) &&
                        (regMachinePolicy.GetValueKind("ConfigId") == RegistryValueKind.String) &&
                         (configVal.ToString().Length > 2))
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            Object installStore = regMachinePolicy.GetValue(String.Format(@"store{0}", i));

                            // Each storeN must be a non-empty string value. The first match
                            // returns true.
                            if ((null != installStore) &&
                                (regMachinePolicy.GetValueKind(String.Format(@"store{0}", i)) == RegistryValueKind.String) &&
                                (installStore.ToString().Length > 0))
                            {
                                System.Diagnostics.Trace.WriteLine("IsInstallTimeStoreConfigured is set to true");
                                return true;
                            }
                        }
                    }
                }
            }

            System.Diagnostics.Trace.WriteLine("IsInstallTimeStoreConfigured is set to false");
            return false;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Tracing is set up first so the policy checks and mutex handling below are logged to
            // the file.
            InitializeTrace();

            bool created;
            // The "Local\" prefix scopes the mutex to the current logon session, so one copy runs
            // per session. When created is false another copy already owns it, and Main skips all
            // UI and just returns.
            Mutex mtx = new Mutex(true, "Local\\FTUSingleInstMutex", out created);

            try
            {
               // Failure here is ignored so startup continues. This runs before the created check,
               // so a second copy also sets the ID before it exits.
               NativeMethods.SetCurrentProcessExplicitAppUserModelID("Obrotro.Workspace.App");
            }
            catch (Exception)
            {
           
            }

            if (created)
            {

                // This runs before the wizard form is built, so resources the form loads use zh-TW
                // when the UI culture has this LCID.
                if (Thread.CurrentThread.CurrentUICulture.LCID == 3076)
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
                }

                // if admin policy set, we will exit
                if (!ShowAddAccWindow())
                {
                    System.Diagnostics.Trace.WriteLine("ShowAddAccWindow returns false,so not launching the Add Account Dialog");
                    // Give up the mutex before the early return so a later launch can take it.
                    mtx.Close();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ConfigurationWizBase wizard = new ConfigurationWizBase();

                // Added to set the AddApp title
                if (args.Length != 0)
                {
                    // Only args[0] is compared, with exact case-sensitive matching. Since all
                    // three checks read the same argument, at most one of them applies per run.
                    if (args[0] == "StartedBySSP")
                    {
                        wizard.setSSPTitle();
                    }
                }

                // is firstime will be true in case if Receiver is the first one to be installed
                if (args.Length != 0)
                {
                    if (args[0] == "StartedByReceiver")
                    {
                        wizard.SetFirstTime();
                    }
                }

                // If HideCheckBox flag is specified in StoreConfig, we will hide the secure browsing check box
                if (args.Length != 0)
                {
                    if (args[0] == "HideCheckbox")
                    {
                        wizard.HideCheckBox();
                    }
                }

                // set the focus to the main window.
                wizard.Focus();

                // Blocks until the wizard closes. The mutex stays owned for that whole time.
                Application.Run(wizard);
            }

            // Keeps the mutex referenced until Main ends, so the garbage collector cannot collect
            // it and give up ownership while Application.Run is still showing the wizard.
            GC.KeepAlive(mtx);
        }

        /// <summary>
        /// Includes the external method definitions
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("shell32.dll")]
            public static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetCurrentProcess();

            [DllImport("kernel32.dll")]
            public static extern uint GetProcessId(IntPtr Process);

            /// <summary>
            /// The Win32 BOOL result is marshalled to bool. When it is false, pSessionId is not
            /// relied on.
            /// </summary>
            [DllImport("kernel32.dll")]
            public static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        } // End Of Class NativeMethods

    }
}
