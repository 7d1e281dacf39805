namespace TorbeRex.Studio.Core.Init;

/// <summary>How a lake backup's settings read in the panel.</summary>
public static class StudioBackups
{
    /// <summary>Where the backup is written: a folder or an object store.</summary>
    public static string TargetSource(string target) =>
        target.Trim() == "" ? "no target" : Lakes.LakeAddress.StorageText(target);

    /// <summary>What protects the backup: no key, a key from the environment, or one in the credential store.</summary>
    public static string KeySource(string key) => key.Trim() switch
    {
        "" => "not encrypted",
        var k when k.StartsWith("env:", StringComparison.OrdinalIgnoreCase) => "key from environment variable " + k[4..],
        _ => "key in the credential store",
    };
}

/// <summary>Windows names for what a schedule states.</summary>
public static class Windows
{
    /// <summary>The Windows time zone a schedule ("02:00 Europe/Berlin") names, "" for none.</summary>
    public static string TimeZone(string time)
    {
        // The zone is the text after the first space. For example, "02:00 Europe/Berlin" gives
        // "Europe/Berlin". Text with no space, or with a space only at the start, gives "".
        string zone = time.Trim() is var t && t.IndexOf(' ') is var at and > 0 ? t[(at + 1)..].Trim() : "";
        // An IANA id becomes its Windows id. An id that cannot be converted, including "", is
        // returned as it is.
        return TimeZoneInfo.TryConvertIanaIdToWindowsId(zone, out string? id) ? id : zone;
    }
}
