namespace UpdaterServiceUtility.Models
{
    /// <summary>
    /// Holds Update Message.
    /// </summary>
    public class UpdateMessage : NamedPipeMessage
    {
        /// <summary>
        /// File path of the update, carried over the named pipe.
        /// </summary>
        public string UpdateFilePath;
    }
}
