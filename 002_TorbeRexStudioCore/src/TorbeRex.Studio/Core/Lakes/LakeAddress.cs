using System.Diagnostics.CodeAnalysis;
using TorbeRex.LakeBackup;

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
    public static bool IsLake(string? url) => throw null!;
    public static string Folder(string? path, string? projectDir = null) => throw null!;
    public static string Sqlite(string? catalogFile, string storage, string? projectDir = null) => throw null!;
    public static string Postgres(
        string? server,
        string? database,
        string? schema,
        string storage,
        string? projectDir = null) => throw null!;

    /// <summary>
    /// A storage URL from a typed kind and its area: the path a folder
    /// takes, or the endpoint, region and account an object store takes.
    /// </summary>
    public static string Storage(LakeStorageKind kind, string? path, string? endpoint = null, string? region = null, string? account = null) => throw null!;

    /// <summary>
    /// Expands `${PROJECT_DIR}` in a lake URL to the project folder.
    /// </summary>
    public static string? Expand(string? url, string? projectDir) => throw null!;

    /// <summary>
    /// Breaks a lake URL back into the parts a dialog's fields are made of.
    /// </summary>
    public static LakeParts Parse(string? url) => throw null!;

    /// <summary>
    /// A lake's address shown the way a person would rather read it.
    /// </summary>
    public static string Display(string? url, string? projectDir = null) => throw null!;

    /// <summary>
    /// One line describing a lake's storage area.
    /// </summary>
    public static string StorageText(string? storage, string? projectDir = null) => throw null!;

    /// <summary>
    /// The host names an address points at.
    /// </summary>
    public static System.Collections.Generic.List<string> Hosts(string? url) => throw null!;

    /// <summary>
    /// Whether an address points off this machine.
    /// </summary>
    public static bool OffMachine(string? url) => throw null!;

    /// <summary>
    /// Whether a folder path names a network share.
    /// </summary>
    public static bool OnNetwork(string? path) => throw null!;

    /// <summary>
    /// Where a folder-backed lake's SQLite catalog lives, or `null` when the
    /// lake is not one of those.
    /// </summary>
    public static string? SqliteCatalog(string? url, string? projectDir) => throw null!;

    /// <summary>
    /// Whether a folder-backed lake's catalog is a file on a share.
    /// </summary>
    public static bool CatalogOnShare(string? url, string? projectDir) => throw null!;

    /// <summary>
    /// The address keeping a folder-backed lake's SQLite catalog on this
    /// machine while its data stays on the share.
    /// </summary>
    public static string? SplitFromShare(string? sharedFolder, string? localCatalogFolder, string? projectDir = null) => throw null!;

    /// <summary>
    /// The local folder a lake's catalog is kept in.
    /// </summary>
    public static string? LocalCatalogFolder(string? name, string? projectDir) => throw null!;

    /// <summary>
    /// The error for a catalog that lives on a share.
    /// </summary>
    public static LakeError CatalogOnShareError(string? url, string? projectDir) => throw null!;

    /// <summary>
    /// A free name for a wanted name that collides with one already taken.
    /// </summary>
    public static string? FreeName(string? wanted, System.Collections.Generic.IEnumerable<string?>? taken) => throw null!;

    /// <summary>Shortens text to at most `n` characters.</summary>
    public static string Short(string? s, int n) => throw null!;
}
