using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorbeRex.Studio.Core.Scripting;

/// <summary>Reads one JSON line that may not be JSON at all.</summary>
public static class Json
{
    /// <summary>The object on the line; an empty one when the line holds no object.</summary>
    public static JsonObject TryRead(string jsonLine)
    {
        // An array, a plain value, JSON null, an empty line or text that does not parse all give
        // an empty object, so callers can index the result without checks.
        try { return JsonNode.Parse(jsonLine) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }
}
