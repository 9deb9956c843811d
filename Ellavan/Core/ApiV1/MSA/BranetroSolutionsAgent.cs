/*
 * Keeps the agent's settings in three JSON files, creates each file with defaults when it is
 * missing or blank, and uses them to build and open the web client's address in a local browser.
 * MsaController loads all three through MsaConfigManager, shows a small dialog for the clinic
 * address when no acronym is stored, and calls the controller service over ServiceStack to fetch
 * message-broker addresses and to report a successful connection. The computer settings must be
 * read first, because the folder of the other two files depends on them. Logger writes errors into
 * the machine-wide folder, and ProcessManager finds other running agent processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using MSA.RabbitMQEndPointSelection.Messages;
using Ellavan.Core.ApiV1.MSA.Entities;
using Ellavan.Core.ApiV1.MSA.Entities.Exceptions;
using Newtonsoft.Json;
using ServiceStack;

namespace Ellavan.Core.ApiV1.MSA
{
    /// <summary>
    /// Machine-wide settings live under cDriveBranetroRootPath; user settings and the port file go
    /// there too unless IsClinicAcronymSessionSpecific is true, in which case they go under the
    /// roaming AppData folder.
    /// </summary>
    public static class MsaConfigManager
    {
        /// <summary>
        /// Machine-wide root. GetComputerConfig creates it, and the computer settings and logs are
        /// written under it, as are the user and port files when they are not session-specific.
        /// </summary>
        public static string cDriveBranetroRootPath = @"C:\Branetro";
        /// <summary>
        /// Roaming folder of the current user, resolved once when the class is first used.
        /// </summary>
        public static string userAppDataConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        
        
        /// <summary>
        /// Reads the computer settings first because GetSessionDependantConfigRootPath needs them
        /// to locate the user and port files. Any file that is missing along the way is created
        /// with defaults.
        /// </summary>
        public static MsaConfig GetMsaConfig()
        {
            var computerConfig = GetComputerConfig();
            return new MsaConfig
            {
                msaComputerConfig = computerConfig,
                msaUserConfig = GetUserConfig(computerConfig),
                DynamicPortConfig = GetDynamicPortConfig(computerConfig)
            };
        }

        public static MsaComputerConfig GetComputerConfig()
        {
            //On prend soin de s'assurer que le dossier root existe
            Directory.CreateDirectory(cDriveBranetroRootPath);
			
            var FullPath = Path.Combine(cDriveBranetroRootPath, MsaComputerConfig.FileName);
            
            // A missing file and a whitespace-only file are both treated as absent. The fresh
            // config gets a new Guid and is written back at once, so the same MSA_ID is read on
            // every later start.
            if (!File.Exists(FullPath) || string.IsNullOrWhiteSpace(File.ReadAllText(FullPath)))
            {
                var computerConfig = new MsaComputerConfig
                {
                    MSA_ID = Guid.NewGuid(),
                    IsSessionSpecific = false,
                    IsClinicAcronymSessionSpecific = false
                };
                
                File.WriteAllText(FullPath, JsonConvert.SerializeObject(computerConfig));
                return computerConfig;
            }
            return JsonConvert.DeserializeObject<MsaComputerConfig>(File.ReadAllText(FullPath));
        }

        public static MsaUserConfig GetUserConfig(MsaComputerConfig computerConfig)
        {
            var FullPath = Path.Combine(GetSessionDependantConfigRootPath(computerConfig), MsaUserConfig.FileName);
            // Unlike GetComputerConfig, this method creates no directory. The defaults have an
            // empty Acronym, which makes MsaController.loadMsaConfigs open the acronym prompt.
            if (!File.Exists(FullPath) || string.IsNullOrWhiteSpace(File.ReadAllText(FullPath)))
            {
                var userConfig = new MsaUserConfig
                {
                    Acronym = "", 
                    Domain = "", 
                    UseRITM = false
                };
                File.WriteAllText(FullPath, JsonConvert.SerializeObject(userConfig));
                return userConfig;
            }
            return JsonConvert.DeserializeObject<MsaUserConfig>(File.ReadAllText(FullPath));
        }

        public static DynamicPortConfig GetDynamicPortConfig(MsaComputerConfig computerConfig)
        {
            var FullPath = Path.Combine(GetSessionDependantConfigRootPath(computerConfig), DynamicPortConfig.FileName);
            if (!File.Exists(FullPath) || string.IsNullOrWhiteSpace(File.ReadAllText(FullPath)))
            {
                // The default port is null. When the web client address is formatted, a null port
                // leaves the Port value empty.
                var dynamicPortConfig = new DynamicPortConfig{Port = default(int?)};
                File.WriteAllText(FullPath, JsonConvert.SerializeObject(dynamicPortConfig));
                return dynamicPortConfig;
            }
            return JsonConvert.DeserializeObject<DynamicPortConfig>(File.ReadAllText(FullPath));
        }
        public static string GetSessionDependantConfigRootPath(MsaComputerConfig computerConfig)
        {
            // Only a true value selects the roaming AppData folder. Any other value keeps the user
            // and port files beside the computer settings.
            return 
                computerConfig.IsClinicAcronymSessionSpecific == true ?
                        userAppDataConfigPath :
                        cDriveBranetroRootPath;
        }

        public static void setAcronymPersistance(string acronymText)
        {
            var computerConfig = GetComputerConfig();
            var userConfig = GetUserConfig(computerConfig);
            
            // Splits the typed address at the first dot: "abc.def" gives Acronym "abc" and Domain
            // "def"; "abc." gives "abc" and ""; "abc" with no dot stays whole, with an empty
            // Domain. The file is rewritten even when the text is empty, as it is after a closed
            // prompt.
            int dotIndex = acronymText.IndexOf('.');
            userConfig.Acronym = dotIndex > 0 ? acronymText.Substring(0, dotIndex) : acronymText;
            userConfig.Domain = dotIndex >= 0 && acronymText.Length - dotIndex > 1 ? acronymText.Substring(dotIndex + 1) : "";//On prend la seconde partie, mais on s'assure qu'il y en a une
            
            
            File.WriteAllText(Path.Combine(GetSessionDependantConfigRootPath(computerConfig), MsaUserConfig.FileName), JsonConvert.SerializeObject(userConfig));
        }
        public static void setDynamicPortPersistance(int? Port)
        {
            var computerConfig = GetComputerConfig();
            // Reads the current port file only to keep its other fields, then overwrites it.
            // Passing null clears the stored port.
            var dynamicPortConfig = GetDynamicPortConfig(computerConfig);
            
            dynamicPortConfig.Port = Port;
            
            File.WriteAllText(Path.Combine(GetSessionDependantConfigRootPath(computerConfig), DynamicPortConfig.FileName), JsonConvert.SerializeObject(dynamicPortConfig));
        }
        
        /// <summary>
        /// The client tag becomes the first label of the host and the domain follows it; MSA_ID and
        /// Port go in the query string, and a null Port is formatted as empty. A blank stored
        /// domain falls back to the built-in default, and a non-null forcedClientTag replaces the
        /// stored acronym.
        /// </summary>
        public static string GetMYLEURL(MsaController msaController, string forcedClientTag = null, int? Port = null)
        {
            var Domain = string.IsNullOrWhiteSpace(msaController.MsaConfig.msaUserConfig.Domain) ? "clinicportal.example" : msaController.MsaConfig.msaUserConfig.Domain;

            if (forcedClientTag != null)
            {
                return string.Format("https://{0}.{1}/html5?MSA_ID={2}&Port={3}", forcedClientTag, Domain, msaController.MsaIdentifier, Port);
            } else {
                return string.Format("https://{0}.{1}/html5?MSA_ID={2}&Port={3}", msaController.ClientTag, Domain, msaController.MsaIdentifier, Port);
            }
            
        }

        /// <summary>
        /// Prefers the path from GetChromeEXE, then the one from GetFirefoxEXE. An empty string
        /// means neither was found, and LaunchBrowserWithAgentId then starts nothing.
        /// </summary>
        public static string GetABrowserForHTML5()
        {
            var exePath = GetChromeEXE();
            if (exePath == "")
                exePath = GetFirefoxEXE();
            return exePath;
        }

        public static string GetChromeEXE()
        {
            // Checks the 32-bit Program Files folder before the 64-bit one and returns the first
            // path that exists, or an empty string.
            if (File.Exists(@"C:\\Program Files (x86)\\Google\\Chrome\\Application\\chrome.exe"))
                return @"C:\\Program Files (x86)\\Google\\Chrome\\Application\\chrome.exe";
            else if (File.Exists(@"C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe"))
                return @"C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe";
            else return "";
        }

        public static string GetFirefoxEXE()
        {
            // Same search order and empty-string result as GetChromeEXE.
            if (File.Exists(@"C:\\Program Files (x86)\\Mozilla Firefox\\firefox.exe"))
                return @"C:\\Program Files (x86)\\Mozilla Firefox\\firefox.exe";
            else if (File.Exists(@"C:\\Program Files\\Mozilla Firefox\\firefox.exe"))
                return @"C:\\Program Files\\Mozilla Firefox\\firefox.exe";
            else return "";
        }

        public static string GetIEEXE()
        {
            if (File.Exists(@"C:\\Program Files (x86)\\Internet Explorer\\iexplore.exe"))
                return @"C:\\Program Files (x86)\\Internet Explorer\\iexplore.exe";
            else if (File.Exists(@"C:\\Program Files\\Internet Explorer\\iexplore.exe"))
                return @"C:\\Program Files\\Internet Explorer\\iexplore.exe";
            else return "";
        }
    }

    public static class windowForm
    {
        /// <summary>
        /// Shows a modal dialog and returns the typed clinic address. Confirming an empty box or
        /// the untouched template reopens the dialog recursively with an error message, so OK
        /// returns only changed text. Closing the window returns an empty string.
        /// </summary>
        public static string PromptForClinicAcronym(string error = "")
        {
            var promptValue = @"Veuillez entrer l'adresse de la clinique. ex: clinique.clinicportal.example";
            var windowTitle = @"Création du racourci vers ELLAVAN";

            using System.Windows.Forms.Form form = new System.Windows.Forms.Form();
            form.Width = 500;
            form.Height = 190;
            form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            form.Text = windowTitle;
            form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            
            System.Windows.Forms.Label textLabel = new System.Windows.Forms.Label() { Left = 50, Top = 20, Width = 400, Text = promptValue, Name = "Label" };
            System.Windows.Forms.TextBox textBox = new System.Windows.Forms.TextBox() { Left = 50, Top = 50, Width = 400 };
            System.Windows.Forms.Label errorLabel = new System.Windows.Forms.Label() { Left = 50, Top = 80, Width = 400, Text = error, Name = "error", ForeColor=System.Drawing.Color.Red }; ;

            textBox.Text = ".clinicportal.example";// Point user to add his acronym
            textBox.SelectedText = "";
            textBox.SelectionLength = 1;
            textBox.SelectionLength = 0;            // Then we set the cursor at the begining

            System.Windows.Forms.Button confirmation = new System.Windows.Forms.Button() { Text = "Ok", Left = 350, Width = 100, Top = 110, DialogResult = System.Windows.Forms.DialogResult.OK };

            form.Controls.Add(textBox);
            form.Controls.Add(confirmation);
            form.Controls.Add(textLabel);
            form.Controls.Add(errorLabel);
            // Enter presses Ok, and the button's DialogResult of OK closes the dialog with that
            // result.
            form.AcceptButton = confirmation;

            if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)// Sends target back to caller
            {
                if (textBox.Text == "" || textBox.Text == ".clinicportal.example")
                {
                    return PromptForClinicAcronym("Veuillez ajouter l'acronym de la clinique qui est utilisé pour se connecter à ELLAVAN");
                }
                else
                {
                    return textBox.Text;
                }
            }
            return ""; // User closed the prompt without enteting an acronym as it's asked by the GUI

        }
    }

    public static class Logger
    {
        /// <summary>
        /// Writes one timestamped line under the machine-wide root. File.WriteAllText replaces the
        /// whole file, so the file holds only the latest entry. Every exception is swallowed, so
        /// logging never throws into the caller.
        /// </summary>
        public static void Log(string logPath, string message)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString() + " : " + message);
                sb.Append(Environment.NewLine);
                File.WriteAllText(MsaConfigManager.cDriveBranetroRootPath + "\\" + logPath, sb.ToString());
            } catch {
            }
        }

        /// <summary>
        /// Writes the time, the full exception text and the innermost exception's message, with the
        /// same overwrite and the same error swallowing as the message overload.
        /// </summary>
        public static void Log(string logPath, Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString());
                sb.Append(Environment.NewLine);
                sb.Append(ex.ToString());
                sb.Append(Environment.NewLine);
                sb.Append("Error: " + ex.GetBaseException()?.Message);
                sb.Append(Environment.NewLine);

                File.WriteAllText(MsaConfigManager.cDriveBranetroRootPath + "\\" + logPath, sb.ToString());
            } catch {
            }
        }
    }

    public class MsaController
    {
        /// <summary>
        /// Base address of the controller service, read from the msaControllerUrl appSettings key,
        /// with a built-in fallback when the key is absent.
        /// </summary>
        public string msaControllerUrl = System.Configuration.ConfigurationManager.AppSettings["msaControllerUrl"] ?? "https://msa.clinicportal.example";
        public MsaConfig MsaConfig;
        public string MsaIdentifier;
        /// <summary>
        /// ClientTag and Port read through the loaded config and give null while it, or the part
        /// they read from, is null.
        /// </summary>
        public string ClientTag
        {
            get
            {
                return MsaConfig?.msaUserConfig?.Acronym;
            }
        }

        public int? Port
        {
            get
            {
                return MsaConfig?.DynamicPortConfig?.Port;
            }
        }
        /// <summary>
        /// Session of this process. It is appended to MsaIdentifier and sent to the service only
        /// when the computer config is session-specific.
        /// </summary>
        public int sessionId = Process.GetCurrentProcess().SessionId;

        /// <summary>
        /// Because loading happens in the constructor, the acronym prompt can appear while the
        /// controller is being created.
        /// </summary>
        public MsaController()
        {
            loadMsaConfigs();
        }

        public void loadMsaConfigs()
        {
            MsaConfig = MsaConfigManager.GetMsaConfig();
            // An empty acronym opens the prompt without launching the browser; closing the prompt
            // stores "" again, so the prompt returns on the next load, not within this one.
            if (string.IsNullOrEmpty(MsaConfig.msaUserConfig.Acronym))
                ChangeAcronym(false);
            // With IsSessionSpecific true, an MSA ID of "id" in session 2 gives "id_2", so each
            // session gets its own identifier. Otherwise all sessions share the bare ID.
            MsaIdentifier = MsaConfig.msaComputerConfig.IsSessionSpecific == true ? MsaConfig.GetMSAId() + "_" + sessionId.ToString() : MsaConfig.GetMSAId();
        }

        public void ChangeAcronym(bool launchEllavanCallBack = true)
        {
            // The acronym is persisted before reloading so that ClientTag and MsaIdentifier
            // reflect the new value. A closed prompt ("") is stored without a reload, which would
            // open the prompt again at once.
            var acronym = windowForm.PromptForClinicAcronym();
            MsaConfigManager.setAcronymPersistance(acronym);
            if (acronym == "")
                return;
            loadMsaConfigs();
            if (launchEllavanCallBack)
            {
                LaunchBrowserWithAgentId();
            }
        }

        /// <summary>
        /// The reload refreshes Port from the file just written.
        /// </summary>
        public void SetPort(int? Port)
        {
            MsaConfigManager.setDynamicPortPersistance(Port);
            loadMsaConfigs();
        }

        /// <summary>
        /// When no browser is found the path is empty, File.Exists returns false, and nothing is
        /// started.
        /// </summary>
        public void LaunchBrowserWithAgentId(string forcedClientTag = null)
        {
            var exePath = MsaConfigManager.GetABrowserForHTML5();
            if (File.Exists(exePath))
                Process.Start(exePath, MsaConfigManager.GetMYLEURL(this, forcedClientTag, Port));
        }

        /// <summary>
        /// Asks the controller service for broker addresses. The single RabbitMQUrl comes first
        /// when it is not blank, and the RabbitMQUrls list follows unchanged. A null response
        /// yields an empty list, and a missing client tag throws before any request is sent.
        /// </summary>
        public List<string> GetRabbitEndPoints()
        {

            if (string.IsNullOrEmpty(MsaConfig.GetClientTag()))
                throw new Exception("No client tag configured.");

            using (var Client = new JsonServiceClient(msaControllerUrl))
            {
                var Response = Client.Get(new MSAInitRequest
                {
                    msaId = MsaConfig.GetMSAId(),
                    sessionId = MsaConfig.msaComputerConfig.IsSessionSpecific == true ? sessionId : default(int?),
                    clientTag = MsaConfig.GetClientTag(),
                    MsaVersion = typeof(MsaController).Assembly.GetName().Version.ToString()
                });

                var l = new List<string>();
                if (!string.IsNullOrWhiteSpace(Response?.RabbitMQUrl))
                    l.Add(Response.RabbitMQUrl);
                if (Response?.RabbitMQUrls != null)
                    l.AddRange(Response.RabbitMQUrls);
                return l;
            }
        }

        /// <summary>
        /// Reports which broker address worked. As in GetRabbitEndPoints, the session ID is sent
        /// only for session-specific configurations.
        /// </summary>
        public void NotifyBranetroOfSuccessfulConnection(string server)
        {
            using (var Client = new JsonServiceClient(msaControllerUrl))
            {
                Client.Get(new MSAConnectionSuccessRequest
                {
                    msaId = MsaConfig.GetMSAId(),
                    sessionId = MsaConfig.msaComputerConfig.IsSessionSpecific == true ? sessionId : default(int?),
                    LastSuccessfullConnectionServer = server
                });
            }
        }
    }

    public static class ProcessManager
    {
        /// <summary>
        /// Collects other processes that share this process's name, limited to the current session
        /// when isSessionSpecific is true. Because &amp;&amp; binds tighter than ||, processes
        /// named Ellavan.Core.MSA.Server.Windows are added whatever their session or ID, including
        /// the current process if it has that name.
        /// </summary>
        public static List<Process> FindOtherInstances(bool isSessionSpecific)
        {
            List<Process> otherInstances = new List<Process>();
            var currentProcess = Process.GetCurrentProcess();
            foreach (Process pro in Process.GetProcesses())
            {
                bool isCorrectSession = !isSessionSpecific || pro.SessionId == currentProcess.SessionId;

                bool isNotCurrentProcess = pro.Id != currentProcess.Id;

                //We add to the list processes with the same name or the ones whose name is the NEW MSA.
                if(
                   pro.ProcessName == currentProcess.ProcessName && isNotCurrentProcess && isCorrectSession    ||
                   pro.ProcessName == "Ellavan.Core.MSA.Server.Windows")
                {
                    otherInstances.Add(pro);
                }
            }

            return otherInstances;
        }
    }
}
