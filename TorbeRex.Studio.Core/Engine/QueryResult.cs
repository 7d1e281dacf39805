using System.Text.Json;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>The rows of one query the engine ran, their engine types, and what the engine noted about the run.</summary>
public sealed class QueryResult
{
    public List<string> EngineTypes { get; init; } = [];
    /// <summary>
    /// These JsonElements stay readable only while the JsonDocument they came from is undisposed.
    /// Anything kept longer must be cloned.
    /// </summary>
    public List<JsonElement[]> Rows { get; init; } = [];
    public double ElapsedMs { get; init; }
    public string? Backend { get; init; }
    public IReadOnlyList<string> Details { get; init; } = [];
    public ServerTimings? Trace { get; init; }
    public string? TraceError { get; init; }
    public JsonElement? Plan { get; init; }
}

/// <summary>One column of a result: its name and the engine's type for it.</summary>
public sealed record ResultColumn(string Name, string Type);
