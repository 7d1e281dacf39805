using System.Diagnostics;

namespace TorbeRex.Studio.Core.Pdf;

/// <summary>
/// Runs typst on files written into a scratch folder.
/// </summary>
public sealed class TypstCli : IDisposable
{
    private TypstCli(string folder) => Folder = folder;

    /// <summary>
    /// The scratch folder the files live in.
    /// </summary>
    public string Folder { get; }

    /// <summary>The full path to the typst binary, or null when it was not found.</summary>
    public static string? Find() => OnPath("typst");

    public static TypstCli Open(IReadOnlyDictionary<string, byte[]> files)
    {
        // Each call gets its own new "typst-" folder under the temp path, so two open instances
        // never share files.
        var cli = new TypstCli(Directory.CreateTempSubdirectory("typst-").FullName);
        foreach (var (name, bytes) in files)
        {
            var path = Path.Combine(cli.Folder, name);
            // A file name may hold subfolders, such as "fonts/a.ttf", so the parent folder is made
            // before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
        }
        return cli;
    }

    /// <summary>
    /// Runs a typst command in the scratch folder.
    /// </summary>
    public Task<(int, string, string)> RunAsync(string command, IEnumerable<string> args, CancellationToken ct = default) =>
        ExecAsync(Find() ?? throw new FileNotFoundException("typst was not found on PATH."), [command, .. args], Folder, ct);

    /// <summary>
    /// Removes the scratch folder with everything in it, including whatever typst wrote there.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>A program's full path on PATH, or null.</summary>
    internal static string? OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d, OperatingSystem.IsWindows() ? name + ".exe" : name)).FirstOrDefault(File.Exists);

    /// <summary>Runs a program in a folder; gives its exit code, output and errors.</summary>
    internal static async Task<(int, string, string)> ExecAsync(string program, IEnumerable<string> args, string folder, CancellationToken ct)
    {
        var start = new ProcessStartInfo(program) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList hands each argument over as it stands, so spaces or quotes in a path need
        // no quoting.
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // Both pipes start draining before the wait. If the wait came first, a child that fills a
        // pipe buffer would block on its write and never exit.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var errors = process.StandardError.ReadToEndAsync(ct);
        // On cancellation the whole process tree is killed and awaited without the token, so the
        // process is gone before the exception goes on.
        try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { process.Kill(true); await process.WaitForExitAsync().ConfigureAwait(false); throw; }
        return (process.ExitCode, await output.ConfigureAwait(false), await errors.ConfigureAwait(false));
    }
}
