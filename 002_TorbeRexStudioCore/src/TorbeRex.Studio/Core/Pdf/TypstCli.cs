using System.Diagnostics.CodeAnalysis;

namespace TorbeRex.Studio.Core.Pdf;

/// <summary>
/// Runs typst on files written into a scratch folder.
/// </summary>
public sealed class TypstCli : IDisposable
{
    /// <summary>
    /// The scratch folder the files live in.
    /// </summary>
    public string Folder => throw null!;

    /// <summary>The full path to the typst binary, or null when it was not found.</summary>
    public static string? Find() => throw null!;
    public static TypstCli Open(IReadOnlyDictionary<string, byte[]> files) => throw null!;

    /// <summary>
    /// Runs a typst command in the scratch folder.
    /// </summary>
    public Task<(int, string, string)> RunAsync(string command, IEnumerable<string> args, CancellationToken ct = default) => throw null!;

    public void Dispose() => throw null!;
}
