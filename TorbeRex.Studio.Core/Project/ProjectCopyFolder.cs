using TorbeRex.Connections;
using TorbeRex.Storage;

namespace TorbeRex.Studio.Core.Project;

public static partial class ProjectCopy
{
    /// <summary>The project's own names its sources may point at, that a copy carries along: its data and its report file.</summary>
    public static IEnumerable<string> KeptNames => ["data", DesktopCopy.ReportFile];

    /// <summary>
    /// Copies the project folder <paramref name="from"/> into <paramref name="parentFolder"/> as
    /// <paramref name="name"/>: every file but what stays on this computer (<see cref="DesktopCopy.Exclude"/>),
    /// the items named after the project named after the copy, and the model and report renamed inside.
    /// </summary>
    public static ProjectCopyResult Copy(StudioProject source, string from, string parentFolder, string name)
    {
        var folder = Path.GetFullPath(Path.Combine(parentFolder, name));

        // An existing folder is refused outright; File.Copy below never overwrites either, so a
        // copy is never merged into other files.
        if (Directory.Exists(folder))
        {
            throw new ArgumentException($"{folder} already exists: a copy needs a folder of its own.");
        }

        var leftOut = new List<string>();
        var files = 0;
        var bytes = 0L;

        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(from, file);

            if (DesktopCopy.Excluded(relative))
            {
                // Left-out paths are reported with '/' whatever the platform's separator.
                leftOut.Add(relative.Replace('\\', '/'));
                continue;
            }

            // Renames any path part that starts with "<old>.": with source "Sales" and name "Q3",
            // "Sales.SemanticModel/definition/model.tmdl" becomes "Q3.SemanticModel/...". The dot
            // keeps "SalesArchive" as it is, and the rest of the part keeps its own case.
            var target = Path.Combine(folder, string.Join('/', relative.Split('/', '\\')
                .Select(part => part.StartsWith(source.Name + ".", StringComparison.OrdinalIgnoreCase) ? name + part[source.Name.Length..] : part)));

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
            files++;
            // Counts only files actually copied, not those left out.
            bytes += new FileInfo(file).Length;
        }

        // Comes after the copy so that the new project.json, naming the copy, replaces the one
        // copied from the source.
        StudioProject.Create(folder, name);
        Renamed(folder, source.Name, name);
        // Source and target are the same folder: the catalog copied in is rewritten in place.
        CarrySources(folder, folder, source.Name, name);

        var snapshot = Path.Combine(folder, TorbeRexSnapshotManifest.FileName);

        return new ProjectCopyResult(folder, name, from, null, files, bytes,
            Directory.Exists(Path.Combine(folder, "data")),
            File.Exists(snapshot) ? File.GetLastWriteTimeUtc(snapshot) : null,
            leftOut, []);
    }

    /// <summary>
    /// Writes the source catalog in <paramref name="from"/>, where there is one, into the project folder <paramref name="to"/>,
    /// the sources under <paramref name="oldName"/>'s folder pointed at <paramref name="newName"/>'s: the project's own rows.
    /// </summary>
    internal static void CarrySources(string from, string to, string oldName, string newName)
    {
        // With no catalog, nothing is written.
        if (!File.Exists(Path.Combine(from, TorbeRexSourceCatalog.FileName)))
        {
            return;
        }

        var sources = TorbeRexSourceCatalog.Load(from);

        // The prefix includes "/": "Sales/data/x.parquet" becomes "Q3/data/x.parquet", while
        // "SalesArchive/..." and sources written with '\' stay as they are.
        sources.Tables = sources.Tables.Select(t => t.Source.StartsWith(oldName + "/", StringComparison.OrdinalIgnoreCase)
            ? t with { Source = newName + t.Source[oldName.Length..] }
            : t).ToList();
        sources.Save(to);
    }

    /// <summary>The files under <paramref name="top"/> that <paramref name="isLayout"/> says are a report's layout.</summary>
    public static IEnumerable<string> Edits(string top, Func<string, bool> isLayout) =>
        Directory.EnumerateFiles(top, "*", SearchOption.AllDirectories).Where(isLayout).ToList();
}
