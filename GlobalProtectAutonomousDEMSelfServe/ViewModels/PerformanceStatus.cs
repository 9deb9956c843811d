namespace GlobalProtectAutonomousDEMSelfServe.ViewModels
{
    /// <summary>
    /// Unknown is zero, so a default value reads as Unknown.
    /// </summary>
    public enum SeverityType
    {
        Unknown = 0,
        Warning,
        Error,
    };

    /// <summary>
    /// NotAvailable is zero and is the default. The comments beside the values name the screen each
    /// belongs to.
    /// </summary>
    public enum StatusType
    {
        NotAvailable = 0,
        FetchingStatus,
        Connected,      // Device
        Disconnected,   // Device
        Disabled,       // Device
        NotDetected,    // Device
        NormalCpuAndMemory,     // CPU + Memory
        HighCpu,                // CPU + Memory
        HighMemory,             // CPU + Memory
        HighCpuAndMemory,       // CPU + Memory
        Poor,           // Wifi
        Fair,           // Wifi
        Good,           // Wifi
        Excellent,      // Wifi
        Detected,
        Unknown,
    }
}
