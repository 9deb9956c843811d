namespace BelneVan.Adem.Agents.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
///     Reads and writes JSON documents on streams, enums by name.
/// </summary>
public static class JsonTools
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task<T?> Deserialise<T>(Stream stream, CancellationToken token) =>
        await JsonSerializer.DeserializeAsync<T>(stream, Options, token);

    /// <summary>
    ///     Writes <paramref name="value" />; a seekable stream is cut at the end of what was written, so an
    ///     older, longer document does not leave its tail behind.
    /// </summary>
    public static async Task Serialise<T>(Stream stream, T value, CancellationToken token)
    {
        await JsonSerializer.SerializeAsync(stream, value, Options, token);
        if (stream.CanSeek)
        {
            stream.SetLength(stream.Position);
        }
    }

    public static string Serialise<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialise<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
