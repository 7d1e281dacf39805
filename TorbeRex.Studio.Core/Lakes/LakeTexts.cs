using TorbeRex.Studio.Core.Init;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>Where a lake's address points — its zone, the text that states it, and the hosts it names.</summary>
public sealed record LakeWhere(LakeZone Zone, string Text, IReadOnlyList<string> Hosts);

/// <summary>A lake's backup settings, and how its last backup went.</summary>
public sealed record StudioBackup(string Lake, string LakeUrl, string Name, string Target, string Auth, string User, string Key,
    string Time, int? Keep, int? KeepDays, DateTimeOffset? Last, bool? LastOk, string LastMessage, string LastId,
    Dictionary<string, DateTimeOffset> Verified)
{
    /// <summary>Where the backup is written, as the panel states it.</summary>
    public string TargetSource => StudioBackups.TargetSource(Target);
    /// <summary>What protects the backup.</summary>
    public string KeySource => StudioBackups.KeySource(Key);
    /// <summary>The schedule, as the panel states it.</summary>
    public string ScheduleText =>
        Time == "" ? "no schedule" : "daily at " + Time + (Tz() is { } z ? " (" + z + ")" : "");
    /// <summary>
    /// A zone is shown only when the text from Windows.TimeZone is not empty and the system knows
    /// it; otherwise the schedule text stands without a zone.
    /// </summary>
    private string? Tz()
    {
        string o = Windows.TimeZone(Time);
        // The id shown is the one TimeZoneInfo gives back, not the looked-up text.
        return o == "" ? null : TimeZoneInfo.TryFindSystemTimeZoneById(o, out TimeZoneInfo? z) ? z.Id : null;
    }
}
