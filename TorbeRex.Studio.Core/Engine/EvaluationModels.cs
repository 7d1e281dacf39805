using System.Text.Json;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>The outcome of running one M query: its columns, decoded rows, and the engine's elapsed time.</summary>
public sealed class MPreview
{
    public string Kind { get; init; } = "";
    public IReadOnlyList<ResultColumn> Columns { get; init; } = Array.Empty<ResultColumn>();
    public IReadOnlyList<JsonElement[]> Rows { get; init; } = Array.Empty<JsonElement[]>();
    public bool Truncated { get; init; }
    public string? Sql { get; init; }
    public string? Message { get; init; }
    public string? MQuery { get; init; }
    public int Line { get; init; }
    public int Column { get; init; }
    /// <summary>The run's engine elapsed time in milliseconds.</summary>
    public double Milliseconds { get; init; }
    // A step preview: the engine types, the M up to the step, the query's steps, and where the engine stopped.
    public List<string> EngineTypes { get; init; } = [];
    /// <summary>
    /// ElapsedMs is another name for Milliseconds, with one shared value. If both are set in one
    /// initializer, the later one wins.
    /// </summary>
    public double ElapsedMs { get => Milliseconds; init => Milliseconds = value; }
    /// <summary>
    /// Rendered is another name for MQuery. Reading it gives "" when MQuery is null, and setting it
    /// sets MQuery.
    /// </summary>
    public string Rendered { get => MQuery ?? ""; init => MQuery = value; }
    public string OutputStep { get; init; } = "";
    public List<string> Steps { get; init; } = [];
    public string? StoppedAfter { get; init; }
    /// <summary>Display and raw text for one decoded cell.</summary>
    public static (string Display, string Raw) Cell(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Null => ("(blank)", ""),
        JsonValueKind.Number => (v.ValueKind == JsonValueKind.Number ? v.GetDouble().ToString() : v.ToString(),
            v.GetRawText()),
        JsonValueKind.True or JsonValueKind.False => (v.GetBoolean() ? "TRUE" : "FALSE", v.GetBoolean() ? "TRUE" : "FALSE"),
        _ => (v.ToString(), v.ToString())
    };
}
