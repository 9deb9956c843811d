namespace BelneVan.Adem.Agents.Core;

using System.Diagnostics;

public static class ShellExecutor
{
    /// <summary>
    ///     Starts <paramref name="path" /> with the arguments, each quoted, in its own folder, without waiting for
    ///     it; a program that cannot be started throws.
    /// </summary>
    public static void StartAndForget(string path, string[] arguments)
    {
        var startInfo = new ProcessStartInfo(path, string.Join(" ", arguments.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty
        };
        Process.Start(startInfo)?.Dispose();
    }
}
