using System.Diagnostics;

namespace TorbeRex.Studio.Core;

/// <summary>Studio's log of what its engine and services did, traced line by line.</summary>
public sealed class EngineLog
{
    public static EngineLog Instance { get; } = new();

    public void Info(string key, string text) => Write("info", key, text);

    public void Warn(string key, string text) => Write("warn", key, text);

    /// <summary>
    /// Each entry is one trace line to every listener, e.g. "warn lake: no consent".
    /// </summary>
    private static void Write(string level, string key, string text) => Trace.WriteLine($"{level} {key}: {text}");
}
