using System.IO.Compression;
using System.Text.Json;
using TorbeRex.Connections;
using TorbeRex.ETL;
using TorbeRex.Reports;
using TorbeRex.Storage;
using TorbeRex.Studio.Core.Metadata;
using TorbeRex.Studio.Core.Projects;
using TorbeRex.Studio.Core.Queries;

namespace TorbeRex.Studio.Core.Project;

/// <summary>
/// What importing a Power BI item made, and what it could not. <c>Origin</c> names the
/// file it was taken from. <c>NotImported</c> is what the model points at outside the project.
/// </summary>
public sealed record ImportResult(
    StudioProject Project,
    string Source,
    string ReportFolder,
    ModelSummary Summary)
{
    public string Origin { get; init; }

    public int? ReportPages { get; init; }

    public string? ReportFile { get; init; }

    public string? RowsFrom { get; init; }

    public IReadOnlyList<string> CopiedTables { get; init; }

    public IReadOnlyList<ImportFailure> Failed { get; init; }

    public IReadOnlyList<(string Table, string Source)> TableSources { get; init; }

    public IReadOnlyList<string> NotImported { get; init; }
}

/// <summary>
/// How an import should be done, chosen by the caller.
/// </summary>
public sealed record ImportFrom(
    string Origin)
{
    public string File { get; init; }

    public string ReportFolder { get; init; }

    public string? ReportFile { get; init; }

    public int? ReportPages { get; init; }

    public IReadOnlyList<(string Table, string Source)> TableSources { get; init; }

    public IReadOnlyList<string> NotImported { get; init; }

    public DesktopCopy Rows { get; init; }
}

public static partial class PowerBiImport
{
    /// <summary>
    /// The Power BI layout text of a .pbix: the <c>Report/Layout</c> entry of its zip.
    /// </summary>
    /// <remarks>
    /// The encoding is decided from the layout's own NUL bytes rather than trusted to the
    /// archive's UTF-8 flag: a layout holding NUL bytes is read as UTF-16 LE.
    /// </remarks>
    public static string PbixText(string file)
    {
        // The ZipArchive owns the file stream, so disposing the archive closes the file.
        using var archive = new ZipArchive(File.OpenRead(file), ZipArchiveMode.Read);

        var layout = archive.GetEntry("Report/Layout")
                  ?? throw new ArgumentException($"{file} is not a Power BI file: its Report/Layout is not in it.");

        using var stream = layout.Open();

        using var raw = new MemoryStream();

        stream.CopyTo(raw);

        var bytes = raw.ToArray();

        // UTF-8 text has no NUL byte; a UTF-16 layout has one in nearly every ASCII character.
        // Byte-order is not asked: little-endian is assumed.
        if (Array.IndexOf(bytes, (byte)0) >= 0)
        {
            var text = System.Text.Encoding.Unicode.GetString(bytes);

            // Only one leading byte-order mark is removed.
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }

        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// The definition of <paramref name="source"/>'s model, its <c>.SemanticModel/definition</c>
    /// folder, whether it is given a .pbip, the SemanticModel folder or the definition folder itself.
    /// </summary>
    public static string? DefinitionFolder(string source)
    {
        var folder = new DirectoryInfo(source);

        // A .pbip path is mapped to its sibling SemanticModel folder. A folder path is checked as
        // it stands.
        var model = SemanticModelOf(folder.FullName);

        var definition = model is null ? null : Path.Combine(model, "definition");

        if (definition is not null && Directory.Exists(definition))
        {
            return definition;
        }

        // Falls back to the case where the source is itself a folder named definition.
        return string.Equals(folder.Name, "definition", StringComparison.OrdinalIgnoreCase) && folder.Exists
               ? folder.FullName
               : null;
    }

    /// <summary>
    /// The <c>.SemanticModel</c> folder of <paramref name="pbip"/>: the one beside a .pbip of the
    /// same basename, or the folder itself when that is one; <c>null</c> when there is none.
    /// </summary>
    public static string? SemanticModelOf(string pbip)
    {
        // For example, "C:\x\Sales.pbip" becomes "C:\x\Sales.SemanticModel". Trailing separators
        // are trimmed so that GetExtension sees the folder's own name.
        var folder = pbip.EndsWith(".pbip", StringComparison.OrdinalIgnoreCase)
                     ? pbip[..^".pbip".Length] + ".SemanticModel"
                     : pbip.TrimEnd('\\', '/');

        return string.Equals(Path.GetExtension(folder), ".SemanticModel", StringComparison.OrdinalIgnoreCase) && Directory.Exists(folder)
               ? Path.GetFullPath(folder)
               : null;
    }

    /// <summary>
    /// The <c>model.tmsl</c> that <paramref name="source"/> names (a .model.tmsl
    /// itself, or the folder that contains exactly one), or <c>null</c> when neither holds.
    /// </summary>
    public static string? TmslFile(string source)
    {
        if (source.EndsWith(".model.tmsl", StringComparison.OrdinalIgnoreCase))
        {
            return File.Exists(source) ? source : null;
        }

        if (!Directory.Exists(source))
        {
            return null;
        }

        // Only the top level is searched.
        var files = Directory.EnumerateFiles(source, "*.model.tmsl", SearchOption.TopDirectoryOnly).ToArray();

        // Zero or several .model.tmsl files both give null, and no single one is picked.
        return files.Length != 1 ? null : files[0];
    }

    /// <summary>The name a definition folder leaves a project to be called by.</summary>
    public static string DefaultName(string definitionFolder)
    {
        // `<project>.SemanticModel/definition` — the project directory's name is the model's
        var owner = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(definitionFolder.TrimEnd('\\', '/')))) ?? "";

        return string.Equals(Path.GetExtension(owner), ".SemanticModel", StringComparison.OrdinalIgnoreCase)
               ? Path.GetFileNameWithoutExtension(owner)
               : new DirectoryInfo(definitionFolder.TrimEnd('\\', '/')).Name;
    }

    /// <summary>
    /// The name what is being imported (<paramref name="source"/>) is called by:
    /// the import's own default, able to be shown before the project is made.
    /// </summary>
    public static string DefaultNameOf(string source)
    {
        var definition = DefinitionFolder(source);
        var tmsl = TmslFile(source);

        // A definition folder takes precedence over a TMSL file. Anything else is named after the
        // source's file name, so "Sales.pbix" gives "Sales".
        return (definition, tmsl) switch
        {
            (not null, _) => ProjectName(DefaultName(definition)),
            (_, not null) => ProjectName(Path.GetFileName(tmsl)![..^".model.tmsl".Length]),
            _ => ProjectName(Path.GetFileNameWithoutExtension(source))
        };
    }

    /// <summary>
    /// The name a project made as <paramref name="name"/> gets: its own, unless a project
    /// already has it, in which case a number is appended (<c> 2</c>, <c> 3</c>, ...).
    /// </summary>
    public static string ProjectName(string name)
    {
        // When "Sales" is taken, the next candidates are "Sales 2", "Sales 3" and so on. The first
        // free one is returned, and no name ever gets " 1".
        if (!Directory.Exists(Path.Combine(QueryCatalogs.UserProjects, name, TorbeRexProject.FileName)))
        {
            return name;
        }

        var taken = name + " 2";

        for (var n = 3; Directory.Exists(Path.Combine(QueryCatalogs.UserProjects, taken, TorbeRexProject.FileName)); n++)
        {
            taken = name + " " + n;
        }

        return taken;
    }

    /// <summary>
    /// Makes a project in <paramref name="parentFolder"/> from a Power BI item:
    /// a <c>.pbip</c>, a <c>.pbix</c>, a <c>.pbit</c> or a <c>.model.tmsl</c>, or the folder
    /// that holds one. <paramref name="from"/> is what the caller chose about how the tables
    /// are brought over (<see cref="ImportFrom"/>).
    /// </summary>
    public static ImportResult Import(string source, string parentFolder, string? name = null,
        ImportFrom? from = null)
    {
        var definition = DefinitionFolder(source);
        var tmsl = TmslFile(source);
        var pbix = source.EndsWith(".pbix", StringComparison.OrdinalIgnoreCase);
        var pbit = source.EndsWith(".pbit", StringComparison.OrdinalIgnoreCase);
        var layout = pbix || pbit;

        // The branches below are tried in the order TMSL, definition folder, .pbix/.pbit. The
        // first that applies decides the import.
        if (definition is null && tmsl is null && !layout)
        {
            throw new ArgumentException($"{source} is not a Power BI item: not a .pbip, .pbix or .pbit, or a model's TMSL (.model.tmsl, or the folder holding one).");
        }

        var summaries = new List<ModelSummary>();

        string? tmslProject = null;
        string? layoutText = null;
        string? reportFolder = null;
        string copyFrom;
        string origin;
        string kind;

        if (tmsl is not null)
        {
            // The model.tmsl is a whole model without its layout; its .pbir names where the
            // model it belongs to lives.
            tmslProject = SemanticModelOf(PbirName(PbirObject(Path.GetDirectoryName(tmsl)!, ".pbir")));

            // The TMSL must declare a model before anything is imported, otherwise the call throws
            // and no project is made.
            _ = CatalogOfTmsl(File.ReadAllText(tmsl))
                                          ?? throw new ArgumentException($"{tmsl} declares no model.");

            summaries.Add(ImportModel(tmsl, parentFolder, name));

            copyFrom = tmsl;

            origin = source;
            kind = "model.tmsl";
        }
        else if (definition is not null)
        {
            // A .pbip's model is the TMDL of its SemanticModel's definition folder.
            summaries.Add(ImportModel(definition, parentFolder, name));

            copyFrom = definition;

            origin = source;
            kind = ".pbip";

            // The report layout is in the folder the .pbip's report artifact points at.
            reportFolder = source.EndsWith(".pbip", StringComparison.OrdinalIgnoreCase) ? ReportFolderOf(source) : null;
        }
        else
        {
            layoutText = layout ? PbixText(source) : File.ReadAllText(source);

            // The model is the one the report's .pbir names, kept as a model.bim.
            var found = SemanticModelOf(PbirName(PbirObject(Path.GetDirectoryName(source)!, pbit ? ".pbit" : ".pbix")));

            if (found is null)
            {
                throw new ArgumentException($"{source} names no model to import from.");
            }

            var bim = Path.Combine(found, "model.bim");

            if (!File.Exists(bim))
            {
                throw new ArgumentException($"{source} names a model with no model.bim to import from.");
            }

            copyFrom = bim;

            summaries.Add(ImportModel(bim, parentFolder, name, source));

            origin = source;
            kind = pbit ? ".pbit" : ".pbix";
        }

        // Without an ImportFrom, the project is used as imported, with no table sources, rows or
        // origin recorded.
        var project = from is null
                      ? summaries[0].Project
                      : From(summaries[0].Project, definition, tmsl, tmslProject, origin, kind, from, ref copyFrom);

        // This is checked on the imported project, not on the one From returned.
        if (summaries[0].Project.Directory is not { } directory)
        {
            throw new InvalidOperationException("The imported project is not held in a folder.");
        }

        // These files go in before the bookkeeping, so report.ddb's metadata survey reads the
        // finished folder.
        WriteReport(project, new DirectoryInfo(directory), copyFrom, out var reportFile, out var pages);

        // A layout taken from a .pbix or .pbit replaces the report file and page count that
        // WriteReport just set.
        if (layoutText is not null)
        {
            reportFile = SourceFiles.Write(source, color: true).File;

            pages = ReportLayouts.Pages(layoutText);
        }

        if (pbit)
        {
            var sources = File.Exists(Path.Combine(directory, TorbeRexSourceCatalog.FileName))
                          ? TorbeRexSourceCatalog.Load(directory)
                          : null;

            if (sources is not null && project.Name != Path.GetFileName(directory) && Directory.Exists(project.Directory))
            {
                SourceNames.RelocateInto(project.Directory!, sources);
            }
        }

        // Pages come from the caller's ImportFrom.ReportPages first, then the written or layout
        // report, then the report folder's report.json.
        return Finish(source, project, summaries, origin, reportFolder: reportFolder, reportFile: reportFile,
            reportPages: (from?.ReportPages) ?? pages ?? (reportFolder is null ? null : ReportPageCount(reportFolder)));
    }

    private static ImportResult Finish(string source, StudioProject project, List<ModelSummary> summaries,
        string origin, string? reportFolder = null, string? reportFile = null, int? reportPages = null)
    {
        var summary = summaries[0];

        return new ImportResult(
            project,
            source,
            reportFolder ?? $@"{project.Name.Replace('\\', '/')}.Report",
            summary)
        {
            Origin = origin,
            ReportPages = reportPages,
            ReportFile = reportFile,
            RowsFrom = null,
            CopiedTables = [],
            Failed = [],
            TableSources = [],
            NotImported = KeptExternal(project).Select(pair => $"{pair.Table}: {pair.Source}").ToList()
        };
    }

    /// <summary>
    /// copyFrom is passed by ref because the TMSL case may redirect it to the model's project.
    /// Import's later WriteReport then reads from there.
    /// </summary>
    private static StudioProject From(StudioProject project, string? definition, string? tmsl, string? tmslProject,
        string origin, string kind, ImportFrom from, ref string copyFrom)
    {
        string originKey;

        if (tmsl is not null)
        {
            originKey = tmslProject is null ? tmsl : SourceNames.ReportOf(tmslProject);

            if (originKey != tmsl)
            {
                copyFrom = tmslProject!;
            }
        }
        else if (definition is not null)
        {
            originKey = definition;
        }
        else
        {
            // Keyed on the SemanticModel folder the tables are under, not a single source file.
            var definitionFolder = DefinitionFolder(copyFrom);

            originKey = definitionFolder is null ? copyFrom : SourceNames.ReportOf(definitionFolder);
        }

        // A project with no folder is returned before any source bookkeeping is done.
        if (project.Directory is not { } folder)
        {
            return project;
        }

        ImportSources.TableSources(project, from.TableSources);

        ImportSources.RowsFrom(project, folder, copyFrom, originKey);

        ImportSources.Rows(project, folder, originKey, from.Rows, kind == ".pbit");

        ImportSources.TableFiles(project, folder, originKey, from.Rows, kind == ".pbit");

        ImportSources.Origin(project, from.Origin);

        return project;
    }

    public static string? ReportFolderOf(string pbip)
    {
        string? reportPath;

        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(pbip));

            // Only the first artifact is read.
            reportPath = json.RootElement.GetProperty("artifacts")[0].GetProperty("report").GetProperty("path").GetString();
        }
        catch (Exception e)
        {
            // Any failure here, whether a missing property, an empty array, bad JSON or a read
            // error, is rethrown as ArgumentException with the cause kept inside.
            throw new ArgumentException($"{pbip} is not valid: there is no artifacts[0].report.path: {e.Message}", e);
        }

        // Relative paths are relative to the .pbip's own folder.
        var folder = string.IsNullOrWhiteSpace(reportPath)
                     ? pbip[..^".pbip".Length] + ".Report"
                     : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(pbip)!, reportPath));

        // A report folder that does not exist gives null rather than throwing.
        return Directory.Exists(folder) ? folder : null;
    }

    public static int? ReportPageCount(string reportFolder)
    {
        var report = Path.Combine(reportFolder, "report.json");

        return File.Exists(report) ? ReportLayouts.Pages(File.ReadAllText(report)) : null;
    }

    internal static void WriteReport(StudioProject project, DirectoryInfo projectFolder, string source,
        out string? reportFile, out int? reportPages)
    {
        // A source that is not a file, such as a definition folder, leaves no report file and no
        // page count. The report book is still written.
        reportFile = File.Exists(source) ? SourceFiles.Write(source, color: true).File : null;

        reportPages = reportFile is null ? null : ReportLayouts.Pages(File.ReadAllText(reportFile));

        ReportBook.WriteFile(project, projectFolder.FullName);
    }

    /// <summary>
    /// Table → source, for what the model points at outside the project; the report file
    /// (<c>report.ddb</c>) and the project's own files are set aside.
    /// </summary>
    private static IReadOnlyList<(string Table, string Source)> KeptExternal(StudioProject project)
    {
        var directory = project.Directory;
        var files = directory is null || !Directory.Exists(directory) ? Array.Empty<string>() : Directory.GetFiles(directory);

        var kept = new List<(string, string)>();

        foreach (var pair in project.SourcesKeeping())
        {
            // A source is the project's own when any path segment is the report file's name, or
            // when it equals, ignoring case, a file at the top of the project folder. Subfolders
            // are not checked.
            var own = pair.Source.TrimEnd('\\', '/').Replace('\\', '/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Any(part => part.Equals(DesktopCopy.ReportFile, StringComparison.OrdinalIgnoreCase))
                || files.Any(file => pair.Source.TrimEnd('\\', '/').Equals(file, StringComparison.OrdinalIgnoreCase));

            if (own)
            {
                continue;
            }

            kept.Add(pair);
        }

        return kept;
    }
}

/// <summary>
/// What a project copy made and what it could not. <c>LeftOut</c> is what the copy does not carry.
/// </summary>
public sealed record ProjectCopyResult(
    string Folder,
    string Name,
    string From,
    string? FirstVersion,
    int Files,
    long Bytes,
    bool Data,
    DateTimeOffset? DataAsOf,
    IReadOnlyList<string> LeftOut,
    IReadOnlyList<string> Notes);

/// <summary>
/// A project given a second place to live, and the renaming of a project's model and report.
/// </summary>
public static partial class ProjectCopy
{
    /// <summary>Copies <paramref name="source"/> into <paramref name="parentFolder"/> as <paramref name="name"/>.</summary>
    public static ProjectCopyResult Copy(StudioProject source, string parentFolder, string name)
    {
        // A project with no folder cannot be copied and throws.
        if (source.Directory is not { } from)
        {
            throw new InvalidOperationException("The project is not held in a folder: there is nothing to copy.");
        }

        return Copy(source, from, parentFolder, name);
    }

    /// <summary>
    /// Renames the model and report under <paramref name="top"/> (a .model.tmsl, or a project
    /// folder) from <paramref name="oldName"/> to <paramref name="newName"/>; returns <paramref name="top"/>.
    /// </summary>
    public static string Renamed(string top, string oldName, string newName)
    {
        var spaced = newName.Contains(' ');

        // A path that is neither a file nor a folder is returned untouched.
        if (!File.Exists(top) && !Directory.Exists(top))
        {
            return top;
        }

        if (top.EndsWith(".model.tmsl", StringComparison.OrdinalIgnoreCase))
        {
            var text = File.ReadAllText(top);

            // These are plain text replacements, so every occurrence is rewritten, not only the
            // first.
            File.WriteAllText(
                top,
                text
                    .Replace($"{{\"name\":\"{oldName}\"", $"{{\"name\":\"{newName}\"")
                    .Replace($"\"model\":\"{oldName}.", $"\"model\":\"{newName}.")
                    .Replace($"\"{oldName}.", $"\"{newName}.")
                    .Replace($"`{oldName}`", $"`{newName}`")

                    // A user's name for the model opens the model's introduction.
                    .Replace($"\n--- model.tmsl:\n--- \n-- Called `{oldName}`", $"\n--- model.tmsl:\n--- \n-- Called `{newName}`"));

            return top;
        }

        // The .ini is named after the folder, so "Sales" looks for "Sales\Sales.Analysis
        // Services.ini". When that file exists, only it is edited.
        var analysisServices = Path.Combine(top, Path.GetFileName(top) + ".Analysis Services.ini");

        if (File.Exists(analysisServices))
        {
            var text = File.ReadAllText(analysisServices);

            File.WriteAllText(
                analysisServices,
                text
                    .Replace($"source name=\"{oldName}\"", $"source name=\"{newName}\"")
                    .Replace($"ID={oldName}", $"ID={newName}")
                    .Replace($"--- {oldName}.model.tmsl:", $"--- {newName}.model.tmsl:")
                    .Replace($"`{oldName}`", $"`{newName}`")

                    // A user's name for the model opens the introduction's `Called` line.
                    .Replace($"Called `{oldName}`", $"Called `{newName}`"));

            return top;
        }

        var layout = Path.Combine(top, Path.GetFileName(top) + ".Report");

        if (!Directory.Exists(layout))
        {
            // Without a "<name>.Report" folder, the "<name>.pbip" file is tried instead.
            layout = Path.Combine(top, Path.GetFileName(top) + ".pbip");
        }

        if (File.Exists(layout))
        {
            var report = File.ReadAllText(layout);

            File.WriteAllText(layout, PowerBiRename.Renamed(report, oldName, newName));
        }

        // A top that holds a separator has its layout files found through Edits. A bare name has
        // only its top-level .pbip files that hold a layout rewritten.
        foreach (var file in top.Contains('\\') || top.Contains('/')
                     ? Edits(top, path => ReportLayouts.IsLayoutFile(path))
                     : Directory.EnumerateFiles(top, "*.pbip", SearchOption.TopDirectoryOnly)
                         .Where(path => ReportLayouts.IsLayout(File.ReadAllText(path))))
        {
            File.WriteAllText(file, PowerBiRename.Renamed(File.ReadAllText(file), oldName, newName));
        }

        // A user's own names travel with the project too, not just the model's name.
        foreach (var file in Directory.GetFiles(top, "*", SearchOption.AllDirectories))
        {
            // A file is rewritten only when ContainsName says so or Authored changes its text, so
            // untouched files keep their contents.
            if (PbixBookOverride.ContainsName(File.ReadAllText(file), oldName, newName)
                || PowerBiRename.Authored(File.ReadAllText(file), oldName, newName, users: spaced) != File.ReadAllText(file))
            {
                File.WriteAllText(file, PowerBiRename.Authored(File.ReadAllText(file), oldName, newName, users: spaced));
            }
        }

        return top;
    }
}

/// <summary>One item Share can put into a .openbimodel.</summary>
public sealed record ShareItem(
    string Name,
    string Label,
    ShareKind Kind,
    long Bytes,
    int Files,
    bool Required)
{
    /// <summary>
    /// Every required item is included by default, and no optional one is.
    /// </summary>
    public bool Default => Required;

    public string FullPath { get; init; }

    public string? Reason { get; init; }
}

/// <summary>The <c>torberex-share.json</c> a .openbimodel carries: who sent it, from what studio, when.</summary>
public sealed record ShareManifest(
    int Version,
    string Project,
    string SharedBy,
    DateTimeOffset SharedAt,
    string Studio,
    bool Data,
    DateTimeOffset? DataAsOf,
    IReadOnlyList<string> Sources,
    IReadOnlyList<string> FileSources,
    IReadOnlyList<string> LeftOut,
    string? Note);

/// <summary>What Share built and what it could not include.</summary>
public sealed record ShareResult(
    string File,
    long Bytes,
    int Files,
    ShareManifest Manifest)
{
    public IReadOnlyList<ReviewPage> ReviewPagesLeftOut { get; init; }

    public IReadOnlyList<ReviewPage> ReviewPagesIncluded { get; init; }

    // Page name → section
    public IReadOnlyDictionary<string, string> Pages { get; init; }

    public IReadOnlyList<string> HiddenPagesLeftOut { get; init; }

    public IReadOnlyList<string> HiddenPagesIncluded { get; init; }

    public IReadOnlyList<string> Warnings { get; init; }
}

public static class ProjectShare
{
    /// <summary>Inside a .openbimodel and only there (see <see cref="IsSharedModel"/>).</summary>
    public const string ManifestName = "torberex-share.json";

    public const string Extension = ".openbimodel";

    public const string AlwaysModel = "Always goes: without it there is no model to open.";

    public const string HiddenStaysHere = "a hidden page (report.json's hidden): it stays on this computer unless named in include_hidden_pages";

    /// <summary>A .openbimodel: by its extension, or by its manifest and a project at top.</summary>
    public static bool IsSharedModel(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        // The extension alone is enough, and the file is not opened.
        if (path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any other file counts only when it is a zip holding both the manifest and a project file
        // at top.
        try
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Read);

            return zip.GetEntry(ManifestName) is not null && zip.GetEntry(TorbeRexProject.FileName) is not null;
        }
        catch (InvalidDataException)
        {
            // A file that is not a zip is not a shared model.
            return false;
        }
    }

    /// <summary>What Share can send of <paramref name="p"/>.</summary>
    public static IReadOnlyList<ShareItem> Items(StudioProject p)
    {
        // A rows label is asked for only when the project has a .parquet file in its data group.
        string? rowsLabel = p.Files.Any(f => f.Group is "data" && f.Name.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase))
                          ? ParquetReader.RowsLabel()
                          : null;

        return p.BinaryWrite(rowsLabel, DesktopCopy.Exclude).Shared;
    }

    /// <summary>A note on the data a .openbimodel carries, when the project holds a snapshot of its rows.</summary>
    public static string? SnapshotOf(StudioProject p)
    {
        return p.Directory is { } directory && File.Exists(Path.Combine(directory, TorbeRexSnapshotManifest.FileName))
               ? "created when the model's last refresh put away — the data as of then, whoever opens the .openbimodel"
               : null;
    }

    public static IReadOnlyList<string> FileSources(StudioProject p)
    {
        // Sources matching "<project>/<kept name>", or the plain "file", are not reported as file
        // sources.
        var shares = new HashSet<string>(ProjectCopy.KeptNames.Select(name => $"{p.Name}/{name}"), StringComparer.OrdinalIgnoreCase)
            { "file" };

        // A source is kept when it has a '/', has no '?', does not start with "datasets/", and is
        // not excluded in either its {...} or its <...> form. Duplicates are dropped ignoring
        // case, and the result is sorted.
        return p.Sources
            .Select(pair => pair.Source.Replace('\\', '/'))
            .Where(source => source.Contains('/') && !source.Contains('?') && !source.StartsWith("datasets/", StringComparison.OrdinalIgnoreCase)
                             && !shares.Contains(source) && !shares.Contains(source.Replace('{', '<').Replace('}', '>')))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes the .openbimodel to <paramref name="file"/>. <paramref name="include"/> is the items
    /// to put in by name (<see cref="Items"/>), and <paramref name="data"/> is whether rows are sent.
    /// </summary>
    public static ShareResult Write(StudioProject p, IReadOnlyCollection<string> include, bool data,
        string file, string sharedBy, string studio, string? note,
        IReadOnlyCollection<string>? includeReviewPages = null,
        IReadOnlyCollection<string>? includeHiddenPages = null)
    {
        var binary = Items(p);

        // Required items always go, whatever include says.
        var shared = binary.Where(item => item.Required || include.Contains(item.Name))
            .Select(item => (Name: item.Name, Now: item.Default, Leave: (string?) null)).ToList();

        var layout = p.Layout;

        List<string> pages, pagesLeftOut, hiddenIncluded, hiddenLeftOut;

        (pages, pagesLeftOut) = ShareReview.Split(layout.ReviewPages, includeReviewPages);

        (hiddenIncluded, hiddenLeftOut, _) = HiddenPages(p, includeHiddenPages, pages);

        var pageNames = layout.PageNames;

        var pageSection = layout.PageSection;

        // The report file and the required items are not counted as extras.
        var files = binary.Where(item => item.Files > 0 && !item.Required && item.Name != DesktopCopy.ReportFile).ToList();

        var notes = new List<string>();

        if (files.Count != 0)
        {
            notes.Add(files.Count == 1
                ? $"two extra: arriving at — {string.Join(", ", files.Select(item => item.Name))}. {files[0].Name} is what it is built from. Leave worked out of Power BI."
                : $"extra entries: arriving at — {string.Join(", ", files.Select(item => item.Name))}. Leave worked out of Power BI.");
        }

        // The last argument is the total number of review pages, included and left out alike.
        var result = ShareZip.Write(p, binary, shared.Count, s => include.Contains(s), data, file, sharedBy, studio, note, pages, hiddenIncluded, pages.Count + pagesLeftOut.Count);

        return new ShareResult(
            result.File,
            result.Bytes,
            result.Entries,
            result.Manifest)
        {
            ReviewPagesLeftOut = ReviewPages.Filter(layout.ReviewPages, pagesLeftOut),
            ReviewPagesIncluded = ReviewPages.Filter(layout.ReviewPages, pages),
            Pages = pages.ToDictionary(page => page, page => pageSection[pageNames[page]], StringComparer.OrdinalIgnoreCase),
            HiddenPagesLeftOut = hiddenLeftOut,
            HiddenPagesIncluded = hiddenIncluded,
            Warnings = notes
        };
    }

    /// <summary>
    /// The report's hidden pages, split into what goes (named in <paramref name="include"/>) and
    /// what stays with the project under <see cref="HiddenStaysHere"/>; review pages are left to the review.
    /// </summary>
    public static (List<string> Included, List<string> LeftOut, List<string> Names) HiddenPages(
        StudioProject p, IReadOnlyCollection<string>? include, IReadOnlyList<string> reviews)
    {
        var layout = p.Layout;

        var names = layout.PageNames;

        // Review pages are compared by display name, ignoring case.
        var reviewNames = reviews.Select(page => names[page]).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A hidden page that is also a review page is decided by the review, not here.
        var hidden = layout.HiddenPages.Where(name => !reviewNames.Contains(name)).ToList();

        var byName = layout.PageSection.Keys.ToDictionary(page => names[page], StringComparer.OrdinalIgnoreCase);

        var placed = hidden.Select(name => (Name: name, Page: byName[name])).ToHashSet();

        // Names holds every hidden page, review pages included, in the reverse of the layout's
        // order.
        var pages = layout.HiddenPages.AsEnumerable().Reverse().ToList();

        // With no include list, no hidden page goes.
        var included = include is null ? new List<string>() : hidden.Where(include.Contains).ToList();

        var leftOut = pages.Where(page => !reviewNames.Contains(page) && placed.Contains((Name: page, Page: p.PageNamed(page))) && !included.Contains(page)).ToList();

        return (included, leftOut, pages);
    }

    /// <summary>The .openbimodel's manifest: what is inside and who sent it.</summary>
    public static ShareManifest ReadManifest(string file)
    {
        // This is checked before opening, so a missing or non-zip file throws ArgumentException
        // here.
        if (!IsSharedModel(file))
        {
            throw new ArgumentException($"{file} is not a shared model: a .openbimodel with its {ManifestName}.");
        }

        using var zip = ZipFile.Open(file, ZipArchiveMode.Read);

        var manifest = zip.GetEntry(ManifestName) ?? throw new ArgumentException($"{file} has no {ManifestName}.");

        using var stream = manifest.Open();

        // Property names are matched ignoring case.
        return JsonSerializer.Deserialize<ShareManifest>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new ArgumentException($"{file}'s {ManifestName} holds no manifest.");
    }

    /// <returns>The shared project's name.</returns>
    public static string Unpack(string file, string parent)
    {
        var manifest = ReadManifest(file);

        // A project name that would land outside the parent is refused before anything is
        // extracted.
        _ = ProjectFolderIn(parent, manifest.Project)
            ?? throw new ArgumentException($"{file}'s {ManifestName} names a project outside {parent}.");

        var item = DesktopCopy.Extract(file, parent);

        if (item is null)
        {
            throw new ArgumentException($"{file} holds no .pbix: a .openbimodel is one, plus the manifest.");
        }

        // The extracted .pbix is imported as a fresh project under the parent, possibly with a
        // numbered name.
        var project = PowerBiImport.Import(item, parent).Project;
        var shared = Path.GetDirectoryName(item)!;

        PowerBiImport.WriteReport(
            project,
            new DirectoryInfo(project.Directory!),
            item,
            out _,
            out _);

        // The shared rows come along, and the catalog naming them, pointed at the project made.
        if (Directory.Exists(Path.Combine(shared, "data")))
        {
            PageImport.CopyFolder(Path.Combine(shared, "data"), Path.Combine(project.Directory!, "data"));
        }

        // Sources are carried from the shared project's name to the name the import gave.
        ProjectCopy.CarrySources(shared, project.Directory!, manifest.Project, project.Name);

        return project.Name;
    }

    /// <summary>The folder <paramref name="project"/> names under <paramref name="parent"/>, or <c>null</c> when it lies outside it.</summary>
    private static string? ProjectFolderIn(string parent, string project)
    {
        var parentFull = Path.GetFullPath(parent);
        var folder = Path.GetFullPath(Path.Combine(parentFull, project));
        var relative = Path.GetRelativePath(parentFull, folder);

        // For example, parent "C:\p" with project "..\x" gives "..\x" and is refused. A project
        // naming another drive gives a rooted relative path and is refused as well.
        return relative == ".."
               || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
               || Path.IsPathRooted(relative)
               ? null
               : folder;
    }
}

/// <summary>A query of a model: its text, language, group and whether it loads and refreshes.</summary>
public sealed record QueryEntry(
    string Name,
    QueryLanguage Language,
    string Text,
    bool Load,
    string? Group,
    bool InRefresh,
    bool IsParameter);
