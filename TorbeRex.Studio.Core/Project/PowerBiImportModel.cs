using System.Text.Json.Nodes;
using TorbeRex.Reports;
using TorbeRex.Studio.Core.Metadata;
using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Project;

/// <summary>A table an import could not bring over, and why.</summary>
public sealed record ImportFailure(string Table, string Error);

public static partial class PowerBiImport
{
    /// <summary>
    /// The <c>.pbir</c> in <paramref name="folder"/> (the one beside an item with <paramref name="extension"/>
    /// of the same name where there is one, else the first), parsed; <c>null</c> JSON where there is none.
    /// </summary>
    private static (string Folder, JsonNode? Json) PbirObject(string folder, string extension)
    {
        // Sorted so that "the first" is the same on every run whatever order the file system lists
        // in.
        var pbirs = Directory.GetFiles(folder, "*.pbir").Order().ToArray();
        // ChangeExtension swaps the .pbir's extension, so "Sales.pbir" with ".pbix" looks for
        // "Sales.pbix" beside it; with no such pair the alphabetically first .pbir is used.
        var file = pbirs.FirstOrDefault(f => File.Exists(Path.ChangeExtension(f, extension))) ?? pbirs.FirstOrDefault();

        // The folder is kept even with no .pbir, so PbirName can fall back to it; a .pbir that is
        // not valid JSON throws here.
        return (folder, file is null ? null : JsonNode.Parse(File.ReadAllText(file)));
    }

    /// <summary>The model a .pbir names (its <c>datasetReference.byPath.path</c>, from its folder); the folder itself where it names none.</summary>
    private static string PbirName((string Folder, JsonNode? Json) pbir) =>
        pbir.Json?["datasetReference"]?["byPath"]?["path"]?.GetValue<string>() is { Length: > 0 } path
            ? Path.GetFullPath(Path.Combine(pbir.Folder, path))
            : pbir.Folder;

    /// <summary>The model a TMSL or model.bim text declares, or <c>null</c> where it declares none.</summary>
    private static JsonObject? CatalogOfTmsl(string tmslText) => StudioProject.ModelIn(JsonNode.Parse(tmslText));

    /// <summary>
    /// Makes the project in <paramref name="parentFolder"/> (named <paramref name="name"/>, or by the
    /// import's default) and copies the model in: a .model.tmsl as the project's own, a SemanticModel
    /// folder (of a definition folder or a model.bim) as <c>&lt;name&gt;.SemanticModel</c>, with the report
    /// of the .pbip beside it as <c>&lt;name&gt;.Report</c> and a .pbip for both; the .pbix or .pbit
    /// <paramref name="file"/> as <c>&lt;name&gt;.pbix</c> or <c>.pbit</c>, with a <c>&lt;name&gt;.pbir</c> naming the model.
    /// </summary>
    private static ModelSummary ImportModel(string source, string parentFolder, string? name, string? file = null)
    {
        var tmsl = source.EndsWith(".model.tmsl", StringComparison.OrdinalIgnoreCase);
        // Without a name, a .model.tmsl or a folder is named by DefaultNameOf, and any other
        // source (a model.bim) by ProjectName(DefaultName(...)).
        var named = name ?? (tmsl || Directory.Exists(source) ? DefaultNameOf(source) : ProjectName(DefaultName(source)));
        var folder = Path.Combine(parentFolder, named);

        // Only the project marker blocks an import; an existing folder without one is reused and
        // the project is made inside it.
        if (Directory.Exists(Path.Combine(folder, TorbeRexProject.FileName)))
        {
            throw new ArgumentException($"{folder} already holds a project.");
        }

        var project = StudioProject.Create(folder, named);

        if (tmsl)
        {
            // Overwrites, so a file left in a reused folder gives way to the imported model.
            File.Copy(source, Path.Combine(folder, named + ".model.tmsl"), overwrite: true);

            return new ModelSummary(project);
        }

        // A definition folder or a model.bim: the folder above it is the SemanticModel.
        var model = Path.GetDirectoryName(Path.GetFullPath(source).TrimEnd('\\', '/'))!;
        // Where the source sits straight inside a "*.SemanticModel" folder, that whole folder is
        // copied; otherwise the source itself goes in as "definition". E.g.
        // "C:/x/Sales.SemanticModel/definition" gives model "C:/x/Sales.SemanticModel" and own
        // true.
        var own = model.EndsWith(".SemanticModel", StringComparison.OrdinalIgnoreCase);

        // With own, Path.Combine with "" yields "<name>.SemanticModel" itself, so the folder's
        // contents land directly in it.
        PageImport.CopyFolder(own ? model : source, Path.Combine(folder, named + ".SemanticModel", own ? "" : "definition"));

        // "C:/x/Sales.SemanticModel" gives "C:/x/Sales.pbip": the .pbip of the same name beside
        // the model folder.
        var pbip = model[..^Path.GetExtension(model).Length] + ".pbip";

        if (own && File.Exists(pbip) && ReportFolderOf(pbip) is { } report)
        {
            var copied = Path.Combine(folder, named + ".Report");
            var old = Path.GetFileNameWithoutExtension(model);

            PageImport.CopyFolder(report, copied);

            foreach (var pbir in Directory.GetFiles(copied, "*.pbir"))
            {
                // Each copied .pbir is passed through PowerBiRename.Renamed with the model's old
                // folder name ("Sales") and the new one.
                File.WriteAllText(pbir, PowerBiRename.Renamed(File.ReadAllText(pbir), old, named));
            }

            // The new .pbip lists only the copied report, by its path relative to the project
            // folder.
            File.WriteAllText(Path.Combine(folder, named + ".pbip"),
                new JsonObject { ["version"] = "1.0", ["artifacts"] = new JsonArray(new JsonObject { ["report"] = new JsonObject { ["path"] = named + ".Report" } }) }.ToJsonString());
        }

        if (file is not null)
        {
            // No overwrite here: an existing "<name>.pbix" or ".pbit" in the folder throws.
            File.Copy(file, Path.Combine(folder, named + Path.GetExtension(file)));
            // The path is relative; PbirName resolves it against the .pbir's own folder, giving
            // "<folder>/<name>.SemanticModel".
            File.WriteAllText(Path.Combine(folder, named + ".pbir"),
                new JsonObject { ["version"] = "1.0", ["datasetReference"] = new JsonObject { ["byPath"] = new JsonObject { ["path"] = named + ".SemanticModel" } } }.ToJsonString());
        }

        return new ModelSummary(project);
    }
}
