namespace UpdaterServiceUtility.Models
{
    /// <summary>
    /// Holds Named Pipe Message.
    /// </summary>
    public class NamedPipeMessage
    {
        /// <summary>
        /// Base type for pipe messages; MessageType tells the receiver which subclass it holds.
        /// </summary>
        public MessageType MessageType;
    }
}
