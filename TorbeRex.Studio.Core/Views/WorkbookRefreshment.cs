using System.IO.Compression;
using TorbeRex.Studio.Core.Project;
using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Views;

/// <summary>Brings a project's working folder to a published archive: what it adds, changes and removes.</summary>
public static class WorkbookRefreshment
{
    /// <summary>What a refreshment did: the bytes now in place, and the files added, changed and removed.</summary>
    public sealed record Outcome(Outcome.Refreshed Refreshment, (List<string> Added, List<string> Changed, List<string> Removed) Files)
    {
        /// <summary>The archive's files are in the folder: their bytes, <c>null</c> when the archive held none.</summary>
        public sealed record Refreshed(long? BytesRecorded);
    }

    /// <summary>
    /// Unpacks <paramref name="zip"/> into the project's working folder (all of it: the caller gives no
    /// <paramref name="scope"/>) and removes the files there the archive does not hold. The project's own
    /// <c>.torberex/</c> folder is left as it is, and a .openbimodel's manifest is not a file of it.
    /// </summary>
    public static Outcome Apply(StudioProject project, byte[] zip, string? scope)
    {
        var folder = project.State.Folder;
        using var archive = new ZipArchive(new MemoryStream(zip));
        // An empty Name is a directory entry. Entries under the project's own folder are skipped
        // here and again when removing.
        var files = archive.Entries
            .Where(e => e.Name != "" && !e.FullName.StartsWith(TorbeRexProject.FileName)
                && e.FullName != ProjectShare.ManifestName)
            .ToList();
        var (added, changed, removed) = (new List<string>(), new List<string>(), new List<string>());
        long? bytes = null;
        foreach (var entry in files)
        {
            using var stream = new MemoryStream();
            using (var read = entry.Open()) read.CopyTo(stream);
            var path = Path.GetFullPath(Path.Combine(folder, entry.FullName));
            // The appended separator keeps a sibling such as "work2" from passing as inside
            // "work". An entry that escapes throws after earlier entries have already been
            // written.
            if (!path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidOperationException($"{entry.FullName} lies outside the working folder {folder}.");
            // Unchanged files count too, so the total is every archive file's length; it stays
            // null only when the archive holds no files.
            bytes = (bytes ?? 0) + stream.Length;
            if (!File.Exists(path)) added.Add(entry.FullName);
            else if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(stream.ToArray())) changed.Add(entry.FullName);
            else continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, stream.ToArray());
        }

        // Names are compared ordinally with the archive's FullName, so any difference in spelling
        // or separator means the project file is deleted.
        var held = files.Select(e => e.FullName).ToHashSet();
        foreach (var file in project.Files.Select(f => f.Name).Where(n => !n.StartsWith(TorbeRexProject.FileName)))
        {
            if (held.Contains(file)) continue;
            File.Delete(Path.Combine(folder, file));
            removed.Add(file);
        }

        return new(new(bytes), (added, changed, removed));
    }
}
