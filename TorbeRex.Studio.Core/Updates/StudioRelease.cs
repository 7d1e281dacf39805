using System.Net.Http;
using System.Text.Json;

namespace TorbeRex.Studio.Core.Updates;

/// <summary>
/// Den hostade pekaren pa sista versionen av Studio — en liten json-fil som
/// skrivs vid varje utgivning (KAL-704).
/// Den ar den enda kallan till "finns det en nyare version": Studio ringer inte ett API,
/// den tittar pa en fil. Tva regler styr detta.
///
/// 1. Pekaren ar det enda som aterberattas om versionen, och ett fel i den ska inte slukas.
///    Darfor kastar parset vid utebliven eller ogiltig version i stallet for att gissa, och
///    darfor ar versionsjamforelsen ren och testbar i eget ansvar.
/// 2. Ett misslyckat anrop raknas aldrig som "ingen uppdatering". Offline ar det normala for
///    desktop, och det ska synas som "kunde inte kolla" i kolla-pa-uppdateringar-menyn.
/// </summary>
public sealed record StudioRelease(
    string Version,
    string Released,
    IReadOnlyList<string> Notes,
    string Download,
    string Minimum,
    long? SizeBytes)
{
    /// <summary>
    /// The default pointer address, used by FetchAsync when no url is given.
    /// </summary>
    public const string Url = "https://www.vendor.example/studio/latest.json";
    public const string DownloadPage = "https://www.vendor.example/#download";
    /// <summary>
    /// Only the first 8 string notes are kept; entries that are not strings are skipped before
    /// counting.
    /// </summary>
    public const int MaxNotes = 8;

    public string? Installer { get; init; }

    public string? Sha256 { get; init; }

    /// <summary>
    /// Optional turns an empty installer into null, so Installable is false then too.
    /// </summary>
    public bool Installable => !string.IsNullOrEmpty(Installer);

    /// <summary>
    /// Throws FormatException when version or download is missing, empty or not a string, and
    /// JsonException on malformed JSON. A "released" or "min" that is present but not a string
    /// makes GetString throw.
    /// </summary>
    public static StudioRelease? Parse(string json, string? system = null)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var notes = root.TryGetProperty("notes", out var listed) && listed.ValueKind == JsonValueKind.Array
            ? listed.EnumerateArray().Where(one => one.ValueKind == JsonValueKind.String)
                .Select(one => one.GetString()!).ToArray()
            : Array.Empty<string>();
        // Only the version is trimmed; download is kept as given. Size must be a JSON whole number
        // that fits a long.
        return new StudioRelease(Required(root, "version").Trim(),
            root.TryGetProperty("released", out var when) ? when.GetString() ?? "" : "",
            notes.Take(MaxNotes).ToArray(),
            Required(root, "download"),
            root.TryGetProperty("min", out var minimum) ? minimum.GetString() ?? "" : "",
            root.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number
                ? size.GetInt64() : null)
        {
            Installer = Optional(root, "installer"),
            Sha256 = Optional(root, "sha256"),
        };
    }

    private static string Required(JsonElement root, string prop) =>
        root.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0
            ? v.GetString()! : throw new FormatException($"Mangler {prop} i Studio-pekaren.");

    private static string? Optional(JsonElement root, string prop) =>
        root.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0
            ? v.GetString() : null;

    /// <summary>Lopnumret som styr uppdateringar: X.Y.Z, eventuellt foregat av v (v1.2.0).
    /// Efterfoljande forhandstaggar (-test.1 osv) kastas.</summary>
    public static Version? ParseVersion(string? text)
    {
        // TrimStart removes every leading "v", so "v1.2.0" and "vv1.2.0" both give "1.2.0".
        var trimmed = text?.Trim().TrimStart('v');
        if (string.IsNullOrEmpty(trimmed)) return null;
        // "1.2.0-test.1" gives 1.2.0. "1.2" has build -1, stored as 0, so it equals 1.2.0. A
        // fourth part is dropped, and a bare "1" is not a version.
        var exact = trimmed.Split('-')[0];
        return System.Version.TryParse(exact, out var parsed) ? new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0)) : null;
    }

    /// <summary>Mark for plattformen installationen ar byggd for.</summary>
    public static string Platform => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsLinux() ? "linux" : "";

    public UpdateKind Against(string installed, string? skipped = null)
    {
        if (ParseVersion(Version) is not { } offered)
            return UpdateKind.Invalid;
        if (ParseVersion(installed) is not { } local)
            return UpdateKind.Invalid;
        // Only the exact skipped version is muted; a later one is offered again. A null or
        // unreadable skipped version never matches, since offered is never null here.
        if (offered == ParseVersion(skipped))
            return UpdateKind.None;
        return offered.CompareTo(local) switch { > 0 => UpdateKind.Newer, < 0 => UpdateKind.Downgrade, _ => UpdateKind.Same };
    }

    /// <summary>Ska den hamtas nu? Trottlingen ar 12 timmar, raknat fran forra forsoket.</summary>
    public static bool Due(DateTimeOffset? last, DateTimeOffset now) => last is null || now - last.Value >= TimeSpan.FromHours(12);

    public static Task<StudioRelease> FetchAsync(string installed, string? url = null, CancellationToken cancel = default) => FetchAsync(installed, url, null, cancel);

    public static async Task<StudioRelease> FetchAsync(string installed, string? url, string? system, CancellationToken cancel = default)
    {
        // A new client per call, with a 15-second timeout. Failures throw rather than read as no
        // update.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var json = await http.GetStringAsync(url ?? Url, cancel);
        var release = Parse(json, system) ?? throw new FormatException("Studio-pekaren ar tom.");
        // Parse only checks that the version is non-empty; this rejects one that is not a version,
        // such as "latest".
        if (ParseVersion(release.Version) is not { } offered)
            throw new FormatException($"Studio-pekaren saknar en giltig version (fick \"{release.Version}\").");
        return release;
    }

    public override string ToString() => Notes.Count == 0 ? Version : $"{Version} — " + string.Join(", ", Notes);
}
