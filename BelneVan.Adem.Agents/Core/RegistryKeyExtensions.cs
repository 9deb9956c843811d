namespace BelneVan.Adem.Agents.Core;

using Microsoft.Win32;

public static class RegistryKeyExtensions
{
    /// <summary>
    ///     The value as a string, or the fallback when it is missing.
    /// </summary>
    public static string GetString(this RegistryKey key, string name, Func<string> fallback) =>
        key.GetValue(name)?.ToString() ?? fallback();
}
