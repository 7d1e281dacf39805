using System.Runtime.InteropServices;

namespace TorbeRex.Studio.Core.Init;

/// <summary>Where the DuckDB native library of the DuckDB.NET.Bindings.Full package sits.</summary>
public static class StudioDuckDb
{
    /// <summary>The package's runtimes folder for this machine, else the app folder; null when neither holds it.</summary>
    public static string? NativeLibraryDirectory()
    {
        string os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        // For example, X64 on Windows gives "win-x64".
        string rid = os + "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        string runtimes = Path.Combine(AppContext.BaseDirectory, "runtimes");
        // The most specific folder comes first: the runtime-id folder, then the OS folder, then
        // the app folder.
        string[] dirs = [Path.Combine(runtimes, rid, "native"), Path.Combine(runtimes, os, "native"), AppContext.BaseDirectory];
        // A folder counts only when it exists and holds some file matching *duckdb.*.
        return dirs.FirstOrDefault(d => Directory.Exists(d) && Directory.EnumerateFiles(d, "*duckdb.*").Any());
    }
}
