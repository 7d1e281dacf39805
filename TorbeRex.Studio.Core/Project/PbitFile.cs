using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorbeRex.Studio.Core.Project;

/// <summary>
/// Reads what a project package says about itself: a model's metadata from DataModelSchema, and the number of
/// report pages its layout holds.
/// </summary>
public static class PbitFile
{
    /// <summary>
    /// The metadata a model was published with, from its package's DataModelSchema, or <c>null</c> where the
    /// package cannot be read.
    /// </summary>
    public static string? DataModelSchema(string pbit)
    {
        ArgumentNullException.ThrowIfNull(pbit);

        try
        {
            using var archive = ZipFile.OpenRead(pbit);
            // The first entry whose name ends in DataModelSchema wins. With no such entry, the ?.
            // chain returns null before any stream is opened.
            return archive.Entries
                .FirstOrDefault(e => e.Name.EndsWith("DataModelSchema", StringComparison.Ordinal))
                ?.Open()
                .DecodeText();
        }
        catch (Exception error) when (error is IOException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// The number of report pages a bundled project publishes, or <c>null</c> where there is no package to ask
    /// or the package names no pages.
    /// </summary>
    public static int? ReportPages(string pbit)
    {
        ArgumentNullException.ThrowIfNull(pbit);

        try
        {
            using var archive = ZipFile.OpenRead(pbit);
            // Either a Report/Layout entry at that exact path or any entry named report.json will
            // do, whichever the archive lists first. No match, or text that decodes to nothing
            // usable, gives null.
            if (archive.Entries.FirstOrDefault(e => e.FullName is "Report/Layout" || e.Name.EndsWith("report.json", StringComparison.Ordinal))?.Open().DecodeText() is not { } text)
                return null;

            var pages = JsonNode.Parse(text)?["sections"];
            // Null slots in the sections array are not counted. A missing or non-array sections
            // gives null, not 0.
            return pages is JsonArray a ? a.Count(s => s is not null) : null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException) { return null; }
    }

    /// <summary>A package's text: UTF-16 LE where it holds NUL bytes, as its DataModelSchema and layout do, else UTF-8.</summary>
    internal static string DecodeText(this Stream s)
    {
        using var raw = new MemoryStream();
        // The stream passed in is disposed here, so callers hand it over and do not reuse it.
        using (s) s.CopyTo(raw);
        var bytes = raw.ToArray();
        var text = Array.IndexOf(bytes, (byte)0) >= 0 ? System.Text.Encoding.Unicode.GetString(bytes) : System.Text.Encoding.UTF8.GetString(bytes);
        // TrimStart drops every leading U+FEFF, not only the first.
        return text.TrimStart('\uFEFF');
    }
}
