using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TorbeRex.Studio.Core.Pdf;

/// <summary>
/// Checks a PDF that Typst typeset: its page count, its paper size and the
/// pages it renders to.
/// </summary>
public static class PdfCheck
{
    // Named papers in mm, portrait; the first name of a size is the one given back.
    private static readonly (string Name, double Width, double Height)[] Papers =
        [("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210), ("B5", 176, 250), ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6), ("us-letter", 215.9, 279.4), ("us-legal", 215.9, 355.6)];

    /// <summary>
    /// Reads the page count and the first page's size, checks the pages against the options, and renders them:
    /// from the options' Typst source with typst, else from the PDF with pdftoppm. Ink in the margins flags a page;
    /// with EarlyEnds, so does a page (not the last) whose ink stops in its top half.
    /// </summary>
    public static async Task<PdfReport> CheckAsync(byte[] pdf, PdfCheckOptions? options = null, CancellationToken ct = default)
    {
        // No options means no paper, margin or early-end check.
        options ??= new PdfCheckOptions();
        var pages = PageCount(pdf);
        // Latin1 maps each byte to one char, so binary streams cannot break the match; only the
        // first MediaBox found is read.
        var box = Regex.Match(Encoding.Latin1.GetString(pdf), @"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
        // Points to mm: 72 points an inch, 25.4 mm an inch, so 595.28 points gives 210.0 mm; with
        // no MediaBox both sides are 0.
        double Mm(int from, int to) => box.Success ? Math.Round((Number(box.Groups[to].Value) - Number(box.Groups[from].Value)) * 25.4 / 72, 1) : 0;
        var (w, h) = (Mm(1, 3), Mm(2, 4));
        var problems = new List<PdfProblem>();
        // An unknown or missing paper name skips the check.
        if (PaperSize(options.Paper) is { } want && !Same(want.Width, want.Height, w, h))
            problems.Add(new("paper", "The paper is " + (PaperName(w, h) ?? w + "x" + h + "mm") + ", not " + options.Paper + "."));
        foreach (var (name, bytes) in options.Files ?? new Dictionary<string, byte[]>())
            if (name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) && SvgProblem(Encoding.UTF8.GetString(bytes)) is { } svg)
                problems.Add(new("svg", name + ": " + svg));
        // A Ppi of zero or less means 96.
        var ppi = options.Ppi > 0 ? options.Ppi : 96;
        IReadOnlyList<(int Page, byte[] Png)> shots;
        string text;
        try
        {
            // Typst source, when given, is rendered in place of the PDF; the PDF is still used for
            // its text below.
            shots = options.TypstSource is { } source ? await TypstPagesAsync(source, options.Files, ppi, ct).ConfigureAwait(false)
                : await PagesAsync(pdf, Enumerable.Range(1, pages), ppi, ct).ConfigureAwait(false);
            using var scratch = TypstCli.Open(new Dictionary<string, byte[]> { ["in.pdf"] = pdf });
            text = (await PopplerAsync("pdftotext", ["-layout", "in.pdf", "-"], scratch.Folder, ct).ConfigureAwait(false)).Item2;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A render or text failure still reports the page count and size, but with no
            // problems, sheet or shots.
            return new PdfReport(pages, w, h, [], null, [], e.Message);
        }
        // pdftotext separates pages with form feeds.
        if (MixedNumbers(text.Split('\f')) is { } mixed) problems.Add(new("numbers", mixed));
        var pixels = shots.Select(s => PngPixels.Decode(s.Png)).ToList();
        for (var i = 0; i < shots.Count; i++)
        {
            var (page, px) = (shots[i].Page, pixels[i]);
            // right stays -1 on a page with no ink; left and top start past the edge so any ink
            // lowers them.
            var (left, top, right, bottom) = (px.Width, px.Height, -1, -1);
            // Ink is any pixel darker than 160 of 255.
            for (var y = 0; y < px.Height; y++)
                for (var x = 0; x < px.Width; x++)
                    if (px[x, y] < 160) (left, top, right, bottom) = (Math.Min(left, x), Math.Min(top, y), Math.Max(right, x), Math.Max(bottom, y));
            // 20 mm at 96 ppi is about 75.6 pixels.
            double Px(double mm) => mm * ppi / 25.4;
            if (options.Margins is { } m && right >= 0 && (left < Px(m.Left) || top < Px(m.Top) || right >= px.Width - Px(m.Right) || bottom >= px.Height - Px(m.Bottom)))
                problems.Add(new("margin", "Something is printed in the margin.", page));
            // The last page may end early; a blank page keeps bottom at -1 and so counts as early.
            if (options.EarlyEnds && page < pages && bottom < px.Height / 2)
                problems.Add(new("early-end", "The page ends early.", page));
        }
        // Fixed problems carry no page, so they add no shots.
        problems.AddRange((options.Fixed ?? []).Select(f => new PdfProblem(f, f, Fixed: true)));
        var flagged = problems.Where(p => p.Page.HasValue).Select(p => p.Page!.Value).ToHashSet();
        // Only shots of pages with a flagged problem are returned; the sheet shows all pages.
        return new PdfReport(pages, w, h, problems, Sheet(pixels), shots.Where(s => flagged.Contains(s.Page)).Select(s => s.Png).ToList(), null);
    }

    /// <summary>Renders the asked pages to PNG with pdftoppm (poppler-utils).</summary>
    public static async Task<IReadOnlyList<(int Page, byte[] Png)>> PagesAsync(byte[] pdf, IEnumerable<int> pages, int ppi, CancellationToken ct = default)
    {
        // A page asked twice is rendered once; no pages asked runs nothing.
        var asked = pages.ToHashSet();
        if (asked.Count == 0) return [];
        using var scratch = TypstCli.Open(new Dictionary<string, byte[]> { ["in.pdf"] = pdf });
        // pdftoppm renders the whole range from lowest to highest; pages in between that were not
        // asked are dropped after.
        var (code, _, errors) = await PopplerAsync("pdftoppm",
            ["-f", asked.Min().ToString(CultureInfo.InvariantCulture), "-l", asked.Max().ToString(CultureInfo.InvariantCulture), "-r", ppi.ToString(CultureInfo.InvariantCulture), "-png", "in.pdf", "page"],
            scratch.Folder, ct).ConfigureAwait(false);
        if (code != 0) throw new InvalidOperationException("pdftoppm could not render the PDF: " + errors.Trim());
        return Pngs(scratch.Folder).Where(p => asked.Contains(p.Page)).ToList();
    }

    /// <summary>What in an SVG Typst will not draw as meant, or null.</summary>
    public static string? SvgProblem(string svg)
    {
        XElement root;
        // DTDs are skipped, not processed, while reading.
        try { root = XDocument.Load(XmlReader.Create(new StringReader(svg), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore })).Root!; }
        catch (XmlException e) { return "It is not readable XML: " + e.Message; }
        if (root.Name.LocalName != "svg") return "It is not an SVG.";
        // Without viewBox, both width and height must be present.
        if (root.Attribute("viewBox") is null && (root.Attribute("width") is null || root.Attribute("height") is null)) return "It has no viewBox, nor width and height.";
        if (root.Descendants().Any(e => e.Name.LocalName == "foreignObject")) return "Its foreignObject content is not drawn.";
        // Any href starting with http counts, https included, on the root or any descendant.
        if (root.DescendantsAndSelf().Attributes().Any(a => a.Name.LocalName == "href" && a.Value.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
            return "It links a picture from the web, which is not drawn.";
        return null;
    }

    /// <summary>Names numbers written with a decimal point beside numbers written with a decimal comma, or null.</summary>
    public static string? MixedNumbers(IEnumerable<string> texts)
    {
        string? point = null, comma = null;
        // Digit runs joined by marks, as 1.5, 1,234,567 or 1.234,5.
        foreach (Match m in Regex.Matches(string.Join("\n", texts), @"\d+(?:[.,]\d+)+"))
        {
            // The last mark is the decimal one when it is there once and not followed by three digits (a thousands group).
            var n = m.Value;
            var last = n.LastIndexOfAny(['.', ',']);
            // 1,234 ends in a thousands group and 1,234,567 repeats its mark, so both are skipped;
            // 1.234,5 counts as a decimal comma.
            if (n.Count(c => c == n[last]) > 1 || n.Length - last - 1 == 3) continue;
            // Only the first number of each kind is kept for the message.
            if (n[last] == '.') point ??= n; else comma ??= n;
        }
        return point is not null && comma is not null ? "Numbers mix decimal points (" + point + ") and decimal commas (" + comma + ")." : null;
    }

    /// <summary>The number of page objects in the PDF.</summary>
    public static int PageCount(byte[] pdf) => Regex.Count(Encoding.Latin1.GetString(pdf), @"/Type\s*/Page(?![A-Za-z])");

    /// <summary>A named paper's width and height in mm, or null.</summary>
    public static (double Width, double Height)? PaperSize(string? paper) =>
        Papers.Where(p => string.Equals(p.Name, paper, StringComparison.OrdinalIgnoreCase)).Select(p => ((double, double)?)(p.Width, p.Height)).FirstOrDefault();

    /// <summary>The name of the paper of this size in mm, either way up, or null.</summary>
    public static string? PaperName(double w, double h) => Papers.FirstOrDefault(p => Same(p.Width, p.Height, w, h)).Name;

    /// <summary>
    /// Either way up, within 1 mm: 210.2 by 297 and 297 by 210 both match A4.
    /// </summary>
    private static bool Same(double w1, double h1, double w2, double h2) =>
        Math.Abs(Math.Min(w1, h1) - Math.Min(w2, h2)) < 1 && Math.Abs(Math.Max(w1, h1) - Math.Max(w2, h2)) < 1;

    /// <summary>
    /// Invariant culture, since PDF numbers always use a decimal point.
    /// </summary>
    private static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    private static async Task<IReadOnlyList<(int Page, byte[] Png)>> TypstPagesAsync(string source, IReadOnlyDictionary<string, byte[]>? files, int ppi, CancellationToken ct)
    {
        // A main.typ among the files is replaced by the source.
        var all = new Dictionary<string, byte[]>(files ?? new Dictionary<string, byte[]>()) { ["main.typ"] = Encoding.UTF8.GetBytes(source) };
        using var typst = TypstCli.Open(all);
        var (code, _, errors) = await typst.RunAsync("compile", ["main.typ", "page-{n}.png", "--ppi", ppi.ToString(CultureInfo.InvariantCulture)], ct).ConfigureAwait(false);
        if (code != 0) throw new InvalidOperationException("typst could not compile the source: " + errors.Trim());
        return Pngs(typst.Folder);
    }

    // The page-N.png files in a folder, by page.
    private static List<(int Page, byte[] Png)> Pngs(string folder) =>
        Directory.GetFiles(folder, "page-*.png").Select(f => (int.Parse(Path.GetFileNameWithoutExtension(f)[5..], CultureInfo.InvariantCulture), File.ReadAllBytes(f)))
            .OrderBy(p => p.Item1).ToList();

    /// <summary>
    /// The tool is looked up on PATH at each call; when missing, the FileNotFoundException becomes
    /// the report's error in CheckAsync.
    /// </summary>
    private static Task<(int, string, string)> PopplerAsync(string tool, IEnumerable<string> args, string folder, CancellationToken ct) =>
        TypstCli.ExecAsync(TypstCli.OnPath(tool) ?? throw new FileNotFoundException(tool + " (poppler-utils) was not found on PATH."), args, folder, ct);

    // All pages side by side, about 200 pixels high, on grey.
    private static byte[]? Sheet(IReadOnlyList<PngPixels> pages)
    {
        if (pages.Count == 0) return null;
        // Shrinking is by whole steps: a 1123-pixel page gives step 5, about 224 high; pages under
        // 400 high are not shrunk.
        var step = Math.Max(1, pages.Max(p => p.Height) / 200);
        // Each cell is the widest page shrunk, plus 4 pixels of grey between pages.
        var cell = pages.Max(p => p.Width) / step + 4;
        return PngPixels.Encode(cell * pages.Count, pages.Max(p => p.Height) / step, (x, y) =>
        {
            // Every step-th pixel is taken as it is, with no averaging.
            var (p, px, py) = (pages[x / cell], x % cell * step, y * step);
            return px < p.Width && py < p.Height ? p[px, py] : (byte)128;
        });
    }
}
