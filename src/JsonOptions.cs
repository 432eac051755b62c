/*
 * Holds the shared serializer settings, web defaults with camel-case names, used for every
 * outgoing relay envelope.
 */
using System.Text.Json;

namespace CodexRelayAutoCAD;

internal static class JsonOptions
{
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
