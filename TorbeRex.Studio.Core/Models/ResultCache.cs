using System.Text.Json;

namespace TorbeRex.Studio.Core.Models;

/// <summary>The engine's DAX result cache: the results it holds and how often one was reused.</summary>
public sealed record ResultCache(long Entries, long Hits, long Misses)
{
    /// <summary>Reads the <c>resultCache</c> object of the engine's cache answer; all zero when there is none.</summary>
    public static ResultCache Read(JsonElement root) => root.TryGetProperty("resultCache", out var c)
        ? new(c.GetProperty("entries").GetInt64(), c.GetProperty("hits").GetInt64(), c.GetProperty("misses").GetInt64())
        : new(0, 0, 0);
}
