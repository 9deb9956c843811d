namespace BelneVan.Adem.Agents.Core;

public static class ArgumentExtensions
{
    /// <summary>
    ///     Command-line arguments as key/value pairs: ["Uuid", "x", "Flag"] gives (Uuid, x) and (Flag, null).
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string?>> BatchAsKeyValuePair(this string[] arguments)
    {
        for (var i = 0; i < arguments.Length; i += 2)
        {
            yield return new KeyValuePair<string, string?>(arguments[i], i + 1 < arguments.Length ? arguments[i + 1] : null);
        }
    }
}
