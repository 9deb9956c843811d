/*
 * Holds what the tray needs from its surroundings: the registry hive to read, always LocalMachine
 * from FromConfiguration, and the full path of the self-serve executable, which normally sits
 * beside this assembly.
 */
using BelneVan.Adem.Agents.IO;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace GlobalProtectAutonomousDEM;

public sealed class ExecutionEnvironment
{
    public RegistryHive RegistryHive { get; }
    public string SelfServePath { get; }

    private const string SelfServeFileName = "GlobalProtectAutonomousDEMSelfServe.exe";

    public ExecutionEnvironment(RegistryHive registryHive, string selfServePath)
    {
        RegistryHive = registryHive;
        SelfServePath = selfServePath;
    }

    public static ExecutionEnvironment FromConfiguration()
    {
        var imageLocation = Assembly.GetExecutingAssembly().Location;
        var directoryName = Path.GetDirectoryName(imageLocation) ??
                            throw new Exception($"Failed to resolve directory name from '{imageLocation}'.");

        var buildDirName = directoryName;
        if (Debugger.IsAttached)
        {
            // Under a debugger the path is cut at the first "src\dotnet" and rebuilt toward the
            // self-serve project's Debug output. When that segment is absent, IndexOf gives -1 and
            // the range throws.
            buildDirName = directoryName[..directoryName.IndexOf("src\\dotnet")];
            buildDirName = Path.Join(buildDirName, "src\\dotnet\\GlobalProtectAutonomousDEMSelfServe\\bin\\x64\\Debug\\net6.0-windows10.0.19041.0\\win10-x64");
        }

        buildDirName = Path.Join(buildDirName, SelfServeFileName);
        return new ExecutionEnvironment(RegistryHive.LocalMachine, buildDirName);
    }
}
