/*
 * Downloads the package a release pointer names into the user's download folder and finds it there
 * again later. PathFor names the local file after the last segment of the pointer's download URL,
 * Ready reuses that name, and DownloadAsync writes to the same name. DownloadAsync streams into a
 * ".partial" file, checks it against the pointer's SHA-256 when one is given, and only then moves
 * it to its final name. Any failure, including cancellation, deletes the partial file and
 * rethrows.
 */
using System.IO;
using System.Net.Http;

namespace TorbeRex.Studio.Core.Updates;

public static class UpdateDownload
{
    public static string Folder => AppPath.UserDownloads();

    public static string PathFor(StudioRelease release) =>
        Path.Combine(Folder, release.Download.Split('/')[^1]);

    /// <summary>Den lokala sökvägen om paketet redan finns och har pekarens längd.</summary>
    public static string? Ready(StudioRelease release)
    {
        var path = PathFor(release);
        // A release without a size never counts as ready, even if the file exists.
        return release.SizeBytes is { } size && File.Exists(path) && new FileInfo(path).Length == size ? path : null;
    }

    /// <summary>Hämtar paketet; rapporterar andel (0–1, eller -1 när längden är okänd). Avbryts mellan buffertar och städar osfärdiga filer bort.</summary>
    public static async Task<string> DownloadAsync(StudioRelease release, string installed, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (release.Installable is not true)
            throw new InvalidOperationException("Pekaren saknar ett installerbart paket för den här plattformen.");
        // Only a strictly newer version passes: an offered "v1.2" against an installed "1.2.0"
        // gives 1.2.0 for both and throws.
        if (StudioRelease.ParseVersion(release.Version) is not { } offered || StudioRelease.ParseVersion(installed) is not { } local ||
            new Version(offered.Major, offered.Minor, Math.Max(offered.Build, 0)) <= new Version(local.Major, local.Minor, Math.Max(local.Build, 0)))
            throw new InvalidOperationException("Pekaren erbjuder inte någon nyare version än den här klienten.");
        // A declared "sha256" is checked against the downloaded data while it is still a partial file;
        // a file that does not match is deleted.
        var digest = release.Sha256 is { } expected ? expected.ToLowerInvariant() : null;
        // The digest is lowercased first so that it compares equal to the lowercase hex from Hash.
        if (digest is not null && digest.Length != 64)
            throw new InvalidOperationException("Pekaren har ett kontrollvärde som inte är sant SHA-256.");
        var path = PathFor(release);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var partial = path + ".partial";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            using var response = await http.GetAsync(release.Download, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            // The pointer's size wins over Content-Length, and -1 marks an unknown length.
            var total = release.SizeBytes ?? response.Content.Headers.ContentLength ?? -1L;
            using (var source = await response.Content.ReadAsStreamAsync(cancel))
            using (var target = File.Create(partial))
            {
                var buffer = new byte[81920];
                long read = 0;
                int got;
                while ((got = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, got), cancel);
                    read += got;
                    // With a total of 200000 bytes, the first full 81920-byte buffer reports
                    // 0.4096; an unknown or zero total reports -1.
                    progress?.Report(total > 0 ? (double)read / total : -1);
                }
            }
            if (digest is not null && Hash(partial) != digest)
                throw new InvalidOperationException("Nedladdningen stämde inte med pekarens kontrollsumma.");
            // The move happens only after the hash check, so the final path never holds an
            // unchecked download.
            File.Move(partial, path, overwrite: true);
            return path;
        }
        catch
        {
            // A failed delete is ignored so that the original exception is the one rethrown.
            try { File.Delete(partial); } catch { }
            throw;
        }
    }

    /// <summary>SHA-256 over the file, in lowercase hex form.</summary>
    public static string Hash(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(file));
    }
}
