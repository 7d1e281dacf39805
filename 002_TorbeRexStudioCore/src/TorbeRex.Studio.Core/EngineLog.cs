using System.Diagnostics;

namespace TorbeRex.Studio.Core;

/// <summary>Studio's log of what its engine and services did: the latest lines kept for a caller to read, and traced.</summary>
public sealed class EngineLog
{
    public static EngineLog Instance { get; } = new();

    /// <summary>One line of the log.</summary>
    public sealed record Entry(DateTimeOffset At, string Level, string Key, string Text);

    private const int Kept = 500;
    private readonly Queue<Entry> entries = new();

    /// <summary>The latest lines, oldest first.</summary>
    public IReadOnlyList<Entry> Entries { get { lock (entries) return [.. entries]; } }

    public void Info(string key, string text) => Write("info", key, text);

    public void Warn(string key, string text) => Write("warn", key, text);

    private void Write(string level, string key, string text)
    {
        lock (entries)
        {
            entries.Enqueue(new(DateTimeOffset.UtcNow, level, key, text));
            if (entries.Count > Kept) entries.Dequeue();
        }
        Trace.WriteLine($"{level} {key}: {text}");
    }
}
