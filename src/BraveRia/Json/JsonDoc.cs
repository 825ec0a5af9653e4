using System.Text.Json;

namespace BraveRia.Json;

public static class JsonDoc
{
    /// <summary>
    /// The value as a complete JSON string literal, quotes included; null gives the literal null.
    /// </summary>
    public static string Stringify(string value) => value == null ? "null" : JsonSerializer.Serialize(value);
}
