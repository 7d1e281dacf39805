using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorbeRex.Studio.Core.Project;

namespace TorbeRex.Reports;

/// <summary>A report's layout: the <c>report.json</c> of a report folder, or a .pbix's <c>Report/Layout</c>, with its <c>sections</c>.</summary>
public static class ReportLayouts
{
    /// <summary>The pages (<c>sections</c>) <paramref name="layoutText"/> holds, or <c>null</c> where it is no layout.</summary>
    public static int? Pages(string layoutText)
    {
        try
        {
            // Only a JSON object with a sections array counts. An array, or an object without
            // sections, gives null. An empty sections array gives 0 and is still a layout.
            return JsonNode.Parse(layoutText) is JsonObject { } layout && layout["sections"] is JsonArray sections ? sections.Count : null;
        }
        catch (JsonException)
        {
            // Text that is not JSON at all, an empty string included, is no layout rather than an
            // error.
            return null;
        }
    }

    /// <summary>Whether <paramref name="path"/> is a file a report's layout is in or reached by: a <c>report.json</c>, a .pbip or a .pbir.</summary>
    public static bool IsLayoutFile(string path) =>
        Path.GetFileName(path).Equals("report.json", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(path).ToLowerInvariant() is ".pbip" or ".pbir";

    /// <summary>
    /// This is true for a layout with zero pages too.
    /// </summary>
    public static bool IsLayout(string text) => Pages(text) is not null;
}

/// <summary>The project's report book: its report file, <see cref="DesktopCopy.ReportFile"/>.</summary>
public static class ReportBook
{
    /// <summary>Writes the book into <paramref name="folder"/>: the project's name and each report folder's page count.</summary>
    public static void WriteFile(StudioProject p, string folder)
    {
        // The folder is created first, so a new folder still gets a book, with no reports.
        Directory.CreateDirectory(folder);

        var reports = new JsonObject();

        // Only *.Report folders directly in the folder count. They are sorted, and each is keyed
        // by its folder name, suffix included.
        foreach (var report in Directory.GetDirectories(folder, "*.Report").Order())
        {
            reports[Path.GetFileName(report)] = PowerBiImport.ReportPageCount(report);
        }

        // Any book already there is overwritten.
        System.IO.File.WriteAllText(Path.Combine(folder, DesktopCopy.ReportFile),
            new JsonObject { ["project"] = p.Name, ["reports"] = reports }.ToJsonString());
    }
}

/// <summary>Renaming a model and its report inside the files that name them.</summary>
public static partial class PowerBiRename
{
    /// <summary><paramref name="text"/> with the items named after <paramref name="oldName"/> (<c>.SemanticModel</c>, <c>.Report</c>, <c>.pbip</c>, ...) named after <paramref name="newName"/>.</summary>
    public static string Renamed(string text, string oldName, string newName) =>
        Regex.Replace(text, $@"(?<=^|[""'/\\]){Regex.Escape(oldName)}(?=\.(?:SemanticModel|Report|pbip|pbix|pbit|model\.tmsl)\b)", newName.Replace("$", "$$"));

    /// <summary>
    /// <paramref name="text"/> with the names a user wrote renamed: <c>`name`</c> and <c>name.pbix</c>, and with
    /// <paramref name="users"/> also the DAX-quoted <c>'name'</c>, the way a spaced name is written.
    /// </summary>
    public static string Authored(string text, string oldName, string newName, bool users)
    {
        // This is a plain ordinal replace of every occurrence, wherever it stands.
        var renamed = text.Replace($"`{oldName}`", $"`{newName}`").Replace($"{oldName}.pbix", $"{newName}.pbix");

        return users ? renamed.Replace($"'{oldName}'", $"'{newName}'") : renamed;
    }
}

/// <summary>The .pbix a report book is written from, where a project names it.</summary>
public static class PbixBookOverride
{
    /// <summary>Whether <paramref name="text"/> still names the .pbix of <paramref name="oldName"/> where it is to be <paramref name="newName"/>'s.</summary>
    public static bool ContainsName(string text, string oldName, string newName) =>
        oldName != newName && text.Contains($"{oldName}.pbix", StringComparison.Ordinal);
}
