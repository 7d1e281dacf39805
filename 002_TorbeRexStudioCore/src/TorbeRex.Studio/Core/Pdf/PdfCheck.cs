using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace TorbeRex.Studio.Core.Pdf;

/// <summary>
/// Checks a PDF that Typst typeset: its page count, its paper size and the
/// pages it renders to.
/// </summary>
public static class PdfCheck
{
    public static Task<PdfReport> CheckAsync(byte[] pdf, PdfCheckOptions? options = null, CancellationToken ct = default) => throw null!;

    public static Task<IReadOnlyList<(int Page, byte[] Png)>> PagesAsync(byte[] pdf, IEnumerable<int> pages, int ppi, CancellationToken ct = default) => throw null!;

    public static string? SvgProblem(string svg) => throw null!;

    public static string? MixedNumbers(IEnumerable<string> texts) => throw null!;

    public static int PageCount(byte[] pdf) => throw null!;

    public static (double Width, double Height)? PaperSize(string? paper) => throw null!;

    public static string? PaperName(double w, double h) => throw null!;
}
