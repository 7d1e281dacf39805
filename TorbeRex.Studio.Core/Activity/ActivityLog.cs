using System.Globalization;
using Parquet.Serialization;

namespace TorbeRex.Studio.Core.Activity;

/// <summary>
/// One finished tool call, as recorded for anybody reviewing the work later.
/// Column order is the physical order of the parquet file — append new columns
/// at the END, never reorder or rename existing ones, or old files stop
/// matching the schema.
/// </summary>
public sealed class ActivityRow
{
    /// <summary>Local wall-clock time of the call.</summary>
    public DateTime Time { get; set; }
    public DateTime TimeUtc { get; set; }
    /// <summary>Who asked for this, as passed by the client.</summary>
    public string? Who { get; set; }
    /// <summary>Which agent did it.</summary>
    public string? Agent { get; set; }
    /// <summary>The bare tool name, without the "torberex_" prefix: "volume_read",
    /// "git_commit", "job_create".</summary>
    public string? Tool { get; set; }
    /// <summary>The human sentence the service wrote about its own act.</summary>
    public string? Title { get; set; }
    /// <summary>What was targeted — argument values only (a path, a bucket, a
    /// job id), never a secret. Empty when the tool has no argument worth
    /// showing.</summary>
    public string? Detail { get; set; }
    /// <summary>True when the tool answered with an error, so the grid can mark
    /// the failures without parsing Title.</summary>
    public bool Error { get; set; }
    /// <summary>Project name, when the call belongs to a project.</summary>
    public string? Project { get; set; }
    /// <summary>Project folder, same rules as <see cref="Project"/>.</summary>
    public string? Folder { get; set; }
    /// <summary>The OS user name of the machine the call was made on, and that
    /// machine's name.</summary>
    public string? User     { get; set; }
    public string? Machine  { get; set; }
    /// <summary>Runtime application hosting Studio logic: "CLI" or "GUI", not
    /// the machine display name.</summary>
    public string? Studio   { get; set; }
}

/// <summary>
/// The append-only record of every tool call, one small parquet file per call.
/// </summary>
public sealed class ActivityLog
{
    /// <summary>The folder this log writes to and reads from.</summary>
    public string Folder { get; internal init; } = DefaultRoot;

    /// <summary>The activity folder for one project. `projectFolder` is the
    /// project folder relative to the root ("" when the project IS the root).</summary>
    public static string FolderFor(string root, string projectName, string projectFolder)
        => string.IsNullOrEmpty(projectFolder)
            ? Path.Combine(root, ".torberex", "project-sessions", projectName)
            : Path.Combine(root, projectFolder, ".torberex", "project-sessions");

    /// <summary>The machine-wide folder for all log files:
    /// ACTIVITY_LOG_DIR if set, else ~/.torberex/.opbi/activity.</summary>
    public static string DefaultRoot
        => Environment.GetEnvironmentVariable("ACTIVITY_LOG_DIR")
           is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".torberex", ".opbi", "activity");

    /// <summary>
    /// Append one tool call as a self-contained parquet file, named by the
    /// local time of the call in yyyy-MM-ddTHH-mm-ss.ffff.parquet.
    /// </summary>
    public void Append(ActivityRow row)
    {
        // CreateDirectory does nothing when the folder already exists, so every append can call
        // it.
        Directory.CreateDirectory(Folder);
        // The yyyy-MM-dd… name sorts in time order under ordinal comparison. Read depends on that
        // order to return rows oldest first.
        string path = Path.Combine(Folder,
            row.Time.ToString("yyyy-MM-ddTHH-mm-ss.ffff", CultureInfo.InvariantCulture) + ".parquet");
        // Parquet stores a local time as UTC: without its kind, the wall-clock time is stored as written.
        row.Time = DateTime.SpecifyKind(row.Time, DateTimeKind.Unspecified);
        // ParquetSerializer writes a collection, so the single row goes in as a one-element list.
        var rows = new List<ActivityRow> { row };
        // The work runs on the thread pool and the caller blocks on it, so its awaits never need
        // the caller's synchronization context. This keeps the call from deadlocking on a UI
        // thread.
        Task.Run(async () =>
        {
            // FileShare.None keeps readers out until the file is complete. A Read that meets the
            // file meanwhile fails to open it and skips it.
            await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            await ParquetSerializer.SerializeAsync(rows, stream).ConfigureAwait(false);
        }).GetAwaiter().GetResult();
    }

    /// <summary>Fold the logged rounds into the summary. Returns the number of
    /// new entries written, zero for a log already summed.</summary>
    public int Fold(bool today = false)
        => ActivityJsonl.Fold(Context.Shared.Root, today);

    /// <summary>Every logged row under the folder, filtered to an optional date
    /// range (inclusive), oldest first because the files sort by their
    /// timestamped names.</summary>
    public List<ActivityRow> Read(DateOnly? from = null, DateOnly? to = null)
    {
        var rows = new List<ActivityRow>();
        // A log folder that does not exist yet reads as no rows, not as an error.
        if (!Directory.Exists(Folder)) return rows;
        // Files are found in subfolders too but ordered by file name alone, so rows from different
        // subfolders interleave by time.
        var paths = Directory.EnumerateFiles(Folder, "*.parquet", SearchOption.AllDirectories)
            .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal)
            .ToArray();
        foreach (string path in paths)
        {
            IList<ActivityRow> got;
            try
            {
                // This is the same thread-pool hop as in Append, so the blocking GetResult does
                // not need the caller's context.
                got = Task.Run(async () =>
                {
                    await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return await ParquetSerializer.DeserializeAsync<ActivityRow>(stream).ConfigureAwait(false);
                }).GetAwaiter().GetResult().Data;
            }
            catch { continue; }
            // Both bounds are inclusive and compare the local calendar date of Time. A from later
            // than to matches nothing.
            foreach (ActivityRow r in got)
                if ((!from.HasValue || DateOnly.FromDateTime(r.Time) >= from.Value) &&
                    (!to.HasValue   || DateOnly.FromDateTime(r.Time) <= to.Value))
                    rows.Add(r);
        }
        return rows;
    }
}
