using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>
/// One lake address broken into the parts its fields are made of.
/// </summary>
public sealed record LakeParts(
    string? Kind,
    string? Place,
    string? Host,
    int? Port,
    string? Database,
    string? Schema,
    string? Storage);

/// <summary>
/// Turning a lake's typed fields into the address it is reached by, and an
/// address back into those fields.
/// </summary>
public static class LakeAddress
{
    /// <summary>The name every project shows for its default lake, and the address under it.</summary>
    public const string ProjectLakeName = "Lake";
    public const string ProjectLakeUrl = "lake://folder/" + ProjectDir + "/.torberex/lake";
    public const string ProjectDir = "${PROJECT_DIR}";
    /// <summary>
    /// StorageKey includes the '?', so the storage is everything after the first "?storage=".
    /// </summary>
    private const string Scheme = "lake://", StorageKey = "?storage=", CatalogFile = "catalog.sqlite";
    public static bool IsLake(string? url) => Read(url) is not null;
    public static string Folder(string? path, string? projectDir = null) => Scheme + "folder/" + Rel(path?.Trim() ?? "", projectDir);
    public static string Sqlite(string? catalogFile, string storage, string? projectDir = null) =>
        Scheme + "sqlite/" + Rel(catalogFile?.Trim() ?? "", projectDir) + StorageKey + Rel(storage.Trim(), projectDir);
    /// <summary>
    /// The server may carry ":port". A null part leaves an empty segment, and Read rejects the
    /// address.
    /// </summary>
    public static string Postgres(
        string? server,
        string? database,
        string? schema,
        string storage,
        string? projectDir = null) =>
        Scheme + "postgres/" + server?.Trim() + "/" + database?.Trim() + "/" + schema?.Trim()
        + StorageKey + Rel(storage.Trim(), projectDir);

    // A path under the project folder is written with ${PROJECT_DIR}, so the address moves with the project.
    private static string Rel(string path, string? projectDir)
    {
        // A path is rewritten only when it starts with the project folder and the match ends at a
        // separator. For example, with dir "/p/proj", "/p/proj/lake" becomes
        // "${PROJECT_DIR}/lake", but "/p/proj2" stays as it is. Backslashes after the prefix
        // become '/'.
        string dir = (projectDir ?? "").TrimEnd('/', '\\');
        return dir != "" && path.StartsWith(dir, StringComparison.Ordinal) && (path.Length == dir.Length || path[dir.Length] is '/' or '\\')
            ? ProjectDir + path[dir.Length..].Replace('\\', '/')
            : path;
    }

    // The parts of a lake address, or null when it is not one.
    private static LakeParts? Read(string? url)
    {
        // The scheme matches in any case, and the kind is lowercased. The place keeps its case.
        if (url is null || !url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        string rest = url[Scheme.Length..];
        // The storage is cut off before the kind and place are split, so slashes inside it cannot
        // move them.
        int at = rest.IndexOf(StorageKey, StringComparison.Ordinal);
        string? storage = at < 0 ? null : rest[(at + StorageKey.Length)..];
        if (at >= 0) rest = rest[..at];
        int slash = rest.IndexOf('/');
        // With no '/', the kind is "" and the place is the whole rest. That fails every kind
        // below, so the address is rejected.
        string kind = slash < 0 ? "" : rest[..slash].ToLowerInvariant(), place = rest[(slash + 1)..];
        if (place == "") return null;
        // Only an sqlite address keeps its storage; a folder address drops any it carries.
        if (kind is "folder" or "sqlite") return new(kind, place, null, null, null, null, kind == "sqlite" ? storage : null);
        string[] pg = place.Split('/');
        if (kind != "postgres" || pg.Length != 3 || pg.Any(p => p == "")) return null;
        // The port is taken from the last ':' only when the text after it is a number. For
        // example, "h:5432" gives host "h" and port 5432, while "h:x" and ":5432" stay whole as
        // the host.
        int colon = pg[0].LastIndexOf(':');
        int? port = colon > 0 && int.TryParse(pg[0][(colon + 1)..], out int n) ? n : null;
        return new(kind, null, port is null ? pg[0] : pg[0][..colon], port, pg[1], pg[2], storage);
    }

    /// <summary>
    /// A storage URL from a typed kind and its area: the path a folder
    /// takes, or the endpoint, region and account an object store takes.
    /// </summary>
    public static string Storage(LakeStorageKind kind, string? path, string? endpoint = null, string? region = null, string? account = null)
    {
        string p = path?.Trim() ?? "";
        string args = string.Join("&", new[] { ("endpoint", endpoint), ("region", region) }
            .Where(a => !string.IsNullOrWhiteSpace(a.Item2)).Select(a => a.Item1 + "=" + a.Item2!.Trim()));
        return kind switch
        {
            LakeStorageKind.S3 => "s3://" + p + (args == "" ? "" : "?" + args),
            LakeStorageKind.Azure => "az://" + (string.IsNullOrWhiteSpace(account) ? "" : account.Trim() + ".blob.core.windows.net/") + p,
            LakeStorageKind.Abfss => "abfss://" + p,
            LakeStorageKind.Gcs => "gs://" + p,
            _ => p,
        };
    }

    /// <summary>
    /// Expands `${PROJECT_DIR}` in a lake URL to the project folder.
    /// </summary>
    public static string? Expand(string? url, string? projectDir) =>
        projectDir is null ? url : url?.Replace(ProjectDir, projectDir.TrimEnd('/', '\\'), StringComparison.Ordinal);

    /// <summary>
    /// Breaks a lake URL back into the parts a dialog's fields are made of.
    /// </summary>
    public static LakeParts Parse(string? url) => Read(url)
        ?? throw new LakeException("'" + Short(url, 80) + "' is not a lake address.", "lake-not-address",
            "A lake address starts with lake://folder/, lake://sqlite/ or lake://postgres/.");

    /// <summary>
    /// A lake's address shown the way a person would rather read it.
    /// </summary>
    public static string Display(string? url, string? projectDir = null) => Read(url) switch
    {
        null => url ?? "",
        { Kind: "folder" } p => Expand(p.Place, projectDir ?? "<project>")!,
        { Kind: "sqlite" } p => "SQLite " + Expand(p.Place, projectDir ?? "<project>") + ", data in " + StorageText(p.Storage, projectDir),
        var p => "PostgreSQL " + p.Database + "." + p.Schema + " on " + p.Host + (p.Port is { } n ? ":" + n : "")
            + ", data in " + StorageText(p.Storage, projectDir),
    };

    /// <summary>
    /// One line describing a lake's storage area.
    /// </summary>
    public static string StorageText(string? storage, string? projectDir = null)
    {
        // Without a project folder, "${PROJECT_DIR}" is shown as "<project>".
        if (string.IsNullOrWhiteSpace(storage)) return "no storage";
        string s = Expand(storage, projectDir ?? "<project>")!;
        int at = s.IndexOf("://", StringComparison.Ordinal);
        // Text with no scheme is taken to be a folder path.
        if (at < 0) return "folder " + s + (OnNetwork(s) ? " on the network" : "");
        // A scheme not listed here is shown lowercased, as written.
        string kind = s[..at].ToLowerInvariant() switch { "s3" => "S3", "az" => "Azure", "abfss" => "Azure Data Lake", "gs" => "Google Cloud Storage", var k => k };
        // The query string is left out of the shown text; its endpoint only feeds the host.
        return kind + " " + s.Split('?')[0] + (HostOf(s) is { } h ? " on " + h : "");
    }

    /// <summary>
    /// The host names an address points at.
    /// </summary>
    public static List<string> Hosts(string? url) =>
        [.. (Read(url) is { } p ? [p.Host, HostOf(p.Place), HostOf(p.Storage)] : new[] { HostOf(url) })
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)];

    // The host a place or storage URL names: a share's server, an object store's endpoint.
    private static string? HostOf(string? where)
    {
        if (string.IsNullOrEmpty(where)) return null;
        int at = where.IndexOf("://", StringComparison.Ordinal);
        // A UNC path gives its server. For example, \\srv\share gives "srv". Any other plain path
        // has no host.
        if (at < 0) return where.StartsWith(@"\\") || where.StartsWith("//") ? where.TrimStart('\\', '/').Split('\\', '/')[0] : null;
        string scheme = where[..at].ToLowerInvariant(), first = where[(at + 3)..].Split('/', '?')[0];
        // The argument is searched for across the whole string, not only after the '?'.
        string? Arg(string key) => Regex.Match(where, "[?&]" + key + "=([^&]+)") is { Success: true } m ? m.Groups[1].Value : null;
        return scheme switch
        {
            "s3" => Arg("endpoint") is { } e ? HostOf(e.Contains("://") ? e : "http://" + e)
                : Arg("region") is { } r ? "s3." + r + ".amazonaws.com" : "s3.amazonaws.com",
            "gs" => "storage.googleapis.com",
            "az" when !first.Contains('.') => null,
            _ => first[(first.LastIndexOf('@') + 1)..].Split(':')[0] is { Length: > 0 } h ? h : null,
        };
    }

    /// <summary>
    /// Whether an address points off this machine.
    /// </summary>
    public static bool OffMachine(string? url) =>
        Hosts(url).Any(h => h is not ("localhost" or "127.0.0.1" or "::1") && !h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        || (Read(url) is { } p ? [p.Place, p.Storage] : new[] { url }).Any(OnNetwork);

    /// <summary>
    /// Whether a folder path names a network share.
    /// </summary>
    public static bool OnNetwork(string? path)
    {
        if (path is null) return false;
        if (path.StartsWith(@"\\") || path.StartsWith("//")) return true;
        // A relative path cannot be matched to a drive, so it never counts as being on the
        // network.
        if (!Path.IsPathFullyQualified(path)) return false;
        static string Dir(string p) => p.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        // A separator is added to both sides before comparing, so "/mnt/share" does not match the
        // drive "/mnt/shared".
        string full = Dir(Path.GetFullPath(path));
        // The mount the path lies under is the one with the longest name that starts it.
        return DriveInfo.GetDrives().Where(d => full.StartsWith(Dir(d.Name), StringComparison.OrdinalIgnoreCase))
            .MaxBy(d => d.Name.Length)?.DriveType == DriveType.Network;
    }

    /// <summary>
    /// Where a folder-backed lake's SQLite catalog lives, or `null` when the
    /// lake is not one of those.
    /// </summary>
    public static string? SqliteCatalog(string? url, string? projectDir) => Read(url) switch
    {
        { Kind: "folder" } p => Path.Join(Expand(p.Place, projectDir), CatalogFile),
        { Kind: "sqlite" } p => Expand(p.Place, projectDir),
        _ => null,
    };

    /// <summary>
    /// Whether a folder-backed lake's catalog is a file on a share.
    /// </summary>
    public static bool CatalogOnShare(string? url, string? projectDir) => OnNetwork(SqliteCatalog(url, projectDir));

    /// <summary>
    /// The address keeping a folder-backed lake's SQLite catalog on this
    /// machine while its data stays on the share.
    /// </summary>
    public static string? SplitFromShare(string? sharedFolder, string? localCatalogFolder, string? projectDir = null) =>
        Sqlite(Path.Join(localCatalogFolder?.Trim(), CatalogFile), sharedFolder ?? "", projectDir);

    /// <summary>
    /// The local folder a lake's catalog is kept in.
    /// </summary>
    public static string? LocalCatalogFolder(string? name, string? projectDir) => string.IsNullOrWhiteSpace(name) ? null
        : Path.Join(StudioPaths.LakeCatalogs, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(projectDir ?? "")))[..12],
            string.Join("_", name.Trim().Split(Path.GetInvalidFileNameChars())));

    /// <summary>
    /// The error for a catalog that lives on a share.
    /// </summary>
    public static LakeError CatalogOnShareError(string? url, string? projectDir) => new("lake-catalog-on-share",
        "The lake's SQLite catalog " + SqliteCatalog(url, projectDir) + " is on a network share, where it cannot be locked safely.",
        "Keep the catalog in a folder on this machine and the data on the share.");

    /// <summary>
    /// A free name for a wanted name that collides with one already taken.
    /// </summary>
    public static string? FreeName(string? wanted, IEnumerable<string?>? taken)
    {
        // Only a null wanted name gives null.
        if (wanted is null) return null;
        // Names are compared ignoring case.
        HashSet<string?> used = new(taken ?? [], StringComparer.OrdinalIgnoreCase);
        string name = wanted;
        // With "Lake" and "lake 2" taken, the result is "Lake 3". A wanted name that is free comes
        // back unchanged.
        for (int i = 2; used.Contains(name); i++) name = wanted + " " + i;
        return name;
    }

    /// <summary>Shortens text to at most `n` characters.</summary>
    public static string Short(string? s, int n) => s is null ? "" : s.Length <= n ? s : s[..Math.Max(0, n - 1)] + "…";
}
