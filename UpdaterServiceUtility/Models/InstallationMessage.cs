namespace UpdaterServiceUtility.Models
{
    /// <summary>
    /// Holds Installation Message.
    /// </summary>
    public class InstallationMessage : NamedPipeMessage
    {
        /// <summary>
        /// Exit code reported back over the named pipe after installation.
        /// </summary>
        public uint ExitCode;

        public InstallationMessage()
        {
        }
    }
}
