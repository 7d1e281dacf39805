/*
 * Tests two classes. DuckDbLite opens a DuckDB database, runs statements, appends rows and reads
 * results back as text. ActivityLog keeps activity rows under the folder named by
 * ACTIVITY_LOG_DIR. It reads the rows back whole or by a range of days, and folds them into
 * activity.jsonl. It skips a file it cannot read.
 */
using TorbeRex.Studio.Core.Activity;
using TorbeRex.Studio.Core.Guide;
using Xunit;

namespace Studio.Tests;

public class DuckDbLiteTests
{
    [Fact]
    public void AppendedRowsReadBackAsText()
    {
        using var db = DuckDbLite.Open();
        db.Execute("CREATE TABLE t(i INTEGER, d DOUBLE, s VARCHAR, n INTEGER)");
        // Append takes rows of mixed values, including null. Rows returns every value as a string,
        // with SQL NULL as null and the double -1.0 printed with its decimal.
        db.Append("t", [[1, 2.5, "it's", null], [2, -1.0, "b", 7]]);
        var rows = db.Rows("SELECT * FROM t ORDER BY i");
        Assert.Equal(new string?[][] { ["1", "2.5", "it's", null], ["2", "-1.0", "b", "7"] }, rows);
        // Literal quotes the string for SQL, so its embedded apostrophe survives in the query.
        Assert.Equal("it's", db.Rows("SELECT s FROM t WHERE s = " + DuckDbLite.Literal("it's"))[0][0]);
    }

    [Fact]
    public void FailingQueryCarriesDuckDbMessage()
    {
        using var db = DuckDbLite.Open();
        var e = Assert.Throws<InvalidOperationException>(() => db.Rows("SELECT * FROM nowhere"));
        Assert.Contains("nowhere", e.Message);
    }

    [Fact]
    public void AppendToMissingTableFails()
    {
        using var db = DuckDbLite.Open();
        // Appending to a missing table raises InvalidOperationException carrying DuckDB's message,
        // just as a failing query does.
        var e = Assert.Throws<InvalidOperationException>(() => db.Append("nowhere", [[1]]));
        Assert.Contains("could not be found", e.Message);
    }
}

public class DuckDbActivityLogTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh folder, since xUnit builds a new class instance per test; Dispose
    /// deletes it.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "activity-" + Guid.NewGuid().ToString("N"));
    readonly ActivityLog log;

    public DuckDbActivityLogTests()
    {
        Environment.SetEnvironmentVariable("ACTIVITY_LOG_DIR", dir);
        // Local times as the program logs them, in UTC+14: each falls on the day before in UTC.
        Environment.SetEnvironmentVariable("TZ", "Pacific/Kiritimati");
        // Clears the cached local time zone so the TZ value set just above takes effect in this
        // process.
        TimeZoneInfo.ClearCachedData();
        log = new ActivityLog();
        // Three rows: one on the first day and two on the second, all marked as local time.
        foreach (string t in new[] { "2026-01-05T10:00:00", "2026-01-06T11:00:00", "2026-01-06T12:00:00" })
            log.Append(new ActivityRow { Time = DateTime.SpecifyKind(DateTime.Parse(t), DateTimeKind.Local), Tool = "volume_read", Title = t });
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ReadsAllOrADateRange()
    {
        Assert.Equal(3, log.Read().Count);
        var day = new DateOnly(2026, 1, 6);
        // The range covers one local day and returns its two rows. Had the dates been compared in
        // UTC, these rows would fall a day earlier.
        Assert.Equal(["2026-01-06T11:00:00", "2026-01-06T12:00:00"], log.Read(day, day).Select(r => r.Title));
    }

    [Fact]
    public void FoldsTodayOrTheWholeLogOnce()
    {
        // Adds a row stamped now, so today holds one row and the earlier days hold three.
        log.Append(new ActivityRow { Time = DateTime.Now, Tool = "git_commit" });
        // Folding today takes just the new row, the full fold takes the three older ones, and a
        // second full fold finds nothing left. That leaves four lines in activity.jsonl.
        Assert.Equal(1, log.Fold(today: true));
        Assert.Equal(3, log.Fold());
        Assert.Equal(0, log.Fold());
        Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, "activity.jsonl")).Length);
    }

    [Fact]
    public void SkipsUnreadableFile()
    {
        // A .parquet file with text content is ignored, and Read still returns the three rows.
        File.WriteAllText(Path.Combine(dir, "0000-broken.parquet"), "not parquet");
        Assert.Equal(3, log.Read().Count);
    }

    /// <summary>
    /// An empty folder puts the sessions under the project's name inside the root's .torberex
    /// folder. A named folder gets its own .torberex, without the project name.
    /// </summary>
    [Theory]
    [InlineData("", "/r/.torberex/project-sessions/p")]
    [InlineData("sub", "/r/sub/.torberex/project-sessions")]
    public void FolderForProject(string folder, string expected) =>
        Assert.Equal(expected, ActivityLog.FolderFor("/r", "p", folder));
}
