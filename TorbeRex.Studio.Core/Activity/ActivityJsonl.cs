using System.Text.Json;

namespace TorbeRex.Studio.Core.Activity;

/// <summary>What the running Studio shares: the root of its activity log.</summary>
public sealed class Context
{
    public static Context Shared { get; } = new();

    /// <summary>The activity log's root, as <see cref="ActivityLog.DefaultRoot"/> gives it now.</summary>
    public string Root => ActivityLog.DefaultRoot;
}

/// <summary>The activity summary: activity.jsonl under the log's root, one JSON line per logged call.</summary>
public static class ActivityJsonl
{
    /// <summary>Appends the rows not yet summed, of the whole log or of today alone; returns how many.</summary>
    public static int Fold(string root, bool today)
    {
        string path = Path.Combine(root, "activity.jsonl");
        // Every line already in the file goes into a set, and HashSet.Add returns false for a
        // duplicate. The Where below therefore keeps only rows whose serialized text is not yet in
        // the file, so folding twice appends nothing the second time.
        var summed = File.Exists(path) ? File.ReadLines(path).ToHashSet() : [];
        // When today is false both bounds stay null and Read returns every row under the root.
        DateOnly? day = today ? DateOnly.FromDateTime(DateTime.Now) : null;
        var lines = new ActivityLog { Folder = root }.Read(day, day)
            .Select(r => JsonSerializer.Serialize(r)).Where(summed.Add).ToList();
        if (lines.Count > 0) File.AppendAllLines(path, lines);
        return lines.Count;
    }
}
