/*
 * Declares the advapi32 service control manager imports and constants for changing a service's
 * configuration: open the manager, open the service with change-config access, change its
 * settings, and close both handles.
 */
namespace BelneVan.Adem.Agents.Windows;

using System.Runtime.InteropServices;

/// <summary>
///     The service control manager calls the service makes to disable itself.
/// </summary>
internal static class WinApi
{
    public const uint SERVICE_CHANGE_CONFIG = 0x0002;
    /// <summary>
    /// Passed for any type or error-control field that ChangeServiceConfigW should leave unchanged.
    /// </summary>
    public const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
    public const uint SERVICE_DISABLED = 0x00000004;

    /// <summary>
    /// Returns IntPtr.Zero on failure; thanks to SetLastError, the cause can be read with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfigW(IntPtr service, uint serviceType, uint startType, uint errorControl,
                                                   string? binaryPathName, string? loadOrderGroup, uint[]? tagId, string? dependencies,
                                                   string? serviceStartName, string? password, string? displayName);

    /// <summary>
    /// Every handle from OpenSCManager or OpenService has to be released through this.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(IntPtr handle);
}
