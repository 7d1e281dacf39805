using System.Security.Cryptography;
using System.Text;
using TorbeRex.Studio.Core.Project;

namespace TorbeRex.Connections;

/// <summary>A source's text as written out: its file, or <c>null</c> where there was none to write.</summary>
public sealed record SourceFile(string? File);

/// <summary>The text of the items projects are made from, kept where Studio reads them.</summary>
public static class SourceFiles
{
    /// <summary>Where the texts are kept.</summary>
    public static string Folder => Path.Join(TorbeRex.Studio.Core.StudioPaths.UserLocal, "source-files");

    /// <summary>
    /// Writes <paramref name="source"/>'s text (a .pbix's or .pbit's layout, any other file as it is) and
    /// returns its file, the report's own theme kept (<paramref name="color"/>, as every caller asks).
    /// </summary>
    public static SourceFile Write(string source, bool color)
    {
        // The extension test ignores case, so .PBIX counts too. Any other file is read as plain
        // text.
        var text = source.EndsWith(".pbix", StringComparison.OrdinalIgnoreCase) || source.EndsWith(".pbit", StringComparison.OrdinalIgnoreCase)
            ? PowerBiImport.PbixText(source)
            : File.ReadAllText(source);

        // The name carries the first 12 hex digits of a SHA-256 of the full path. Same-named files
        // in different folders get different files, while one source always maps to the same file
        // and is overwritten on each write.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(source))))[..12];
        // For example, Sales.pbix is written as Sales.pbix.<12 hex digits>.json.
        var file = Path.Combine(Folder, $"{Path.GetFileName(source)}.{hash}.json");

        Directory.CreateDirectory(Folder);
        File.WriteAllText(file, text);

        return new SourceFile(file);
    }
}

/// <summary>The names sources go by, between a project's model and its report.</summary>
public static class SourceNames
{
    /// <summary>The report folder beside the SemanticModel folder <paramref name="path"/> is (or is in); <paramref name="path"/> where it is in none.</summary>
    public static string ReportOf(string path)
    {
        // The loop walks from the path up to the root. GetDirectoryName returns null at the root,
        // and that ends the loop. Trimming separators first lets a path with a trailing slash
        // still match.
        for (var folder = Path.GetFullPath(path).TrimEnd('\\', '/'); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
        {
            if (folder.EndsWith(".SemanticModel", StringComparison.OrdinalIgnoreCase))
            {
                // The match ignores case. For example, /work/Sales.SemanticModel/definition gives
                // /work/Sales.Report.
                return folder[..^".SemanticModel".Length] + ".Report";
            }
        }

        // A path under no .SemanticModel folder comes back exactly as given, not made full.
        return path;
    }

    /// <summary>
    /// Points the sources inside a project (relative ones, led by the project's name) at
    /// <paramref name="directory"/>'s name, and saves them there.
    /// </summary>
    public static void RelocateInto(string directory, TorbeRexSourceCatalog sources)
    {
        var name = Path.GetFileName(Path.GetFullPath(directory).TrimEnd('\\', '/'));

        // The loop runs over a copy because Set removes from and adds to Tables while it runs.
        foreach (var table in sources.Tables.ToList())
        {
            var source = table.Source.Replace('\\', '/');

            // Only relative, non-URL sources with a '/' after their first character are moved. A
            // leading '/' gives index 0 and is skipped.
            if (!Path.IsPathRooted(source) && !source.Contains("://") && source.IndexOf('/') is > 0 and var cut)
            {
                // The first segment is swapped for the directory's name, so OldName/data becomes
                // NewName/data. Backslashes come out as '/'.
                sources.Set(table.Table, name + source[cut..]);
            }
        }

        // The catalog is saved even when no source changed.
        sources.Save(directory);
    }
}
