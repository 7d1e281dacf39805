/*
 * Records describing the outcome of a PDF check: each problem with its kind, message, optional
 * page and whether it was fixed, page margins in millimetres, the options a check takes, and a
 * report holding page count, page size and problems. The report splits problems into open warnings
 * and applied fixes and turns them into one summary text.
 */
namespace TorbeRex.Studio.Core.Pdf;

/// Checks a rendered PDF and fixes the routine problems.
public sealed record PdfProblem(string Kind, string Message, int? Page = null, bool Fixed = false);

/// Page edge in mm.
public sealed record PdfMargins(double Left, double Right, double Top, double Bottom);

public sealed record PdfCheckOptions
{
    public PdfMargins Margins { get; init; }
    public string Paper { get; init; }
    public string? TypstSource { get; init; }
    public IReadOnlyDictionary<string, byte[]>? Files { get; init; }
    public IReadOnlyList<string>? People { get; init; }
    public IReadOnlyList<string>? Fixed { get; init; }
    public bool EarlyEnds { get; init; }
    public int Ppi { get; init; }
}

public sealed record PdfReport(int Pages, double WidthMm, double HeightMm, IReadOnlyList<PdfProblem> Problems,
    byte[]? Sheet, IReadOnlyList<byte[]> Pictures, string? NotChecked)
{
    /// <summary>
    /// Open warnings are the problems not marked as fixed; Fixes holds the rest, so each problem
    /// lands in exactly one of the two lists.
    /// </summary>
    public IReadOnlyList<PdfProblem> Warnings => Problems.Where(p => !p.Fixed).ToList();
    public IReadOnlyList<PdfProblem> Fixes => Problems.Where(p => p.Fixed).ToList();
    /// <summary>
    /// Counts fixed problems too, so a report whose problems were all fixed is not clean.
    /// </summary>
    public bool Clean => Problems.Count == 0;
    /// <summary>
    /// Pages are listed once each and in ascending order, even when several problems share a page.
    /// </summary>
    public IReadOnlyList<int> FlaggedPages => Problems.Where(p => p.Page.HasValue).Select(p => p.Page!.Value).Distinct().OrderBy(p => p).ToList();
    public string Size => WidthMm + "x" + HeightMm + "mm";
    public string Summary
    {
        // NotChecked overrides everything else. Otherwise 3 pages at 210x297 with one warning on
        // page 2 gives "3 page(s), 210x297mm - 1 to fix:" then "  page 2: " plus its message, and
        // any fix kinds are appended after the warnings.
        get { if (NotChecked is { } n) return "NOT CHECKED: " + n; var head = Clean ? Pages + " page(s) " + Size + ", all clean" : Pages + " page(s), " + Size + " - " + Warnings.Count + " to fix:"; var fx = Fixes.Count > 0 ? " Fixed " + Fixes.Count + " on the page copy, the saved file untouched: " + string.Join(", ", Fixes.Select(f => f.Kind)) + "." : ""; return head + "\n" + string.Join("\n", Warnings.Select(p => "  " + (p.Page.HasValue ? "page " + p.Page + ": " : "") + p.Message)) + fx; }
    }
}
