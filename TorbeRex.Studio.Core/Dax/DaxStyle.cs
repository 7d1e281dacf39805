using System.Text.Json.Nodes;

namespace TorbeRex.Studio.Core.Dax;

/// <summary>How the engine's formatter lays DAX out: the indent and the longest line kept on one line.</summary>
public sealed record DaxStyle(int Indent = 4, int LineWidth = 80)
{
    /// <summary>
    /// The record defaults of 4 and 80 apply only when a style is built. FormatDaxAsync without one
    /// sends an empty object instead.
    /// </summary>
    public JsonNode ToJson() => new JsonObject { ["indent"] = Indent, ["lineWidth"] = LineWidth };
}
