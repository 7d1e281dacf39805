/*
 * Checks PDF pages against A4 with 10 mm margins. PDFs are compiled from Typst source by a
 * TypstCli run in its own folder, and PdfCheck then reports page count, paper size, flagged pages
 * and pictures. A hand-built PNG checks the decoder on each row filter. A separate non-parallel
 * collection empties PATH to see a check reported as not done when typst cannot be found.
 */
using System.IO.Compression;
using System.Text;
using TorbeRex.Studio.Core.Pdf;
using Xunit;

namespace Studio.Tests;

public class PdfTests
{
    private static readonly PdfCheckOptions A4 = new() { Paper = "A4", Margins = new(10, 10, 10, 10) };

    private static async Task<byte[]> TypstPdf(string source)
    {
        using var typst = TypstCli.Open(new Dictionary<string, byte[]> { ["main.typ"] = Encoding.UTF8.GetBytes(source) });
        // A non-zero exit code fails the test, with typst's error output as the message.
        var (code, _, errors) = await typst.RunAsync("compile", ["main.typ", "out.pdf"]);
        Assert.True(code == 0, errors);
        return File.ReadAllBytes(Path.Combine(typst.Folder, "out.pdf"));
    }

    [Fact]
    public async Task TwoA4PagesFromTypstAreClean()
    {
        var report = await PdfCheck.CheckAsync(await TypstPdf("#set page(paper: \"a4\")\nHello 1.5\n#pagebreak()\nWorld 2.5"), A4);
        Assert.Equal(2, report.Pages);
        Assert.Equal("A4", PdfCheck.PaperName(report.WidthMm, report.HeightMm));
        Assert.StartsWith("2 page(s) 210x297mm, all clean", report.Summary);
        Assert.NotNull(report.Sheet);
        Assert.Empty(report.Pictures);
    }

    [Fact]
    public async Task LetterPaperIsFlaggedAgainstA4()
    {
        var pdf = await TypstPdf("#set page(paper: \"us-letter\")\nA\n#pagebreak()\nB\n#pagebreak()\nC");
        Assert.Equal(3, PdfCheck.PageCount(pdf));
        var report = await PdfCheck.CheckAsync(pdf, A4);
        Assert.Equal("paper", Assert.Single(report.Problems).Kind);
        Assert.Contains("The paper is Letter, not A4.", report.Summary);
    }

    [Fact]
    public async Task InkInTheMarginFlagsThePageWithItsPicture()
    {
        // The second page's 3 mm margin puts ink inside the 10 mm the check allows. The 50 ppi
        // setting keeps the picture small.
        var report = await PdfCheck.CheckAsync(await TypstPdf("#set page(paper: \"a4\")\nFine\n#page(margin: 3mm)[Edge]"), A4 with { Ppi = 50 });
        Assert.Equal([2], report.FlaggedPages);
        var picture = PngPixels.Decode(Assert.Single(report.Pictures));
        // A4 at 50 ppi comes to about 413.4 by 584.6 pixels (210 and 297 mm divided by 25.4, times
        // 50), which the picture holds as 414 by 585.
        Assert.Equal((414, 585), (picture.Width, picture.Height));
        // Scans the top 20 rows for a pixel darker than 160, where text set 3 mm from the edge
        // lands, about 6 pixels down at 50 ppi.
        Assert.Contains(Enumerable.Range(0, 414 * 20), i => picture[i % 414, i / 414] < 160);
    }

    [Fact]
    public void PngRowsOfEveryFilterDecode()
    {
        // 2x5 grey rows filtered None, Sub, Up, Average, Paeth.
        var raw = new byte[] { 0, 10, 20, 1, 5, 5, 2, 1, 1, 3, 3, 3, 4, 0, 1 };
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true)) z.Write(raw);
        // A chunk is a four-byte length with only the low 16 bits filled, then the type, the data
        // and four zero bytes where the CRC goes.
        byte[] Chunk(string kind, byte[] data) => [0, 0, (byte)(data.Length >> 8), (byte)data.Length, .. Encoding.ASCII.GetBytes(kind), .. data, 0, 0, 0, 0];
        // The signature, then an IHDR giving width 2, height 5 and 8-bit greyscale, then the
        // compressed rows and IEND.
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, .. Chunk("IHDR", [0, 0, 0, 2, 0, 0, 0, 5, 8, 0, 0, 0, 0]), .. Chunk("IDAT", idat.ToArray()), .. Chunk("IEND", [])];
        var pixels = PngPixels.Decode(png);
        Assert.Equal((2, 5), (pixels.Width, pixels.Height));
        // Traced: the Sub row 5,5 gives 5 then 5+5=10; Up adds the row above, giving 6 and 11;
        // Average adds half of left plus above, 3+(0+6)/2=6 and 3+(6+11)/2=11; Paeth picks the
        // pixel above both times, 0+6=6 and 1+11=12.
        Assert.Equal(new byte[] { 10, 20, 5, 10, 6, 11, 6, 11, 6, 12 }, Enumerable.Range(0, 10).Select(i => pixels[i % 2, i / 2]));
    }
}

/// <summary>
/// Tests in this collection never run alongside others, because the one below changes PATH and the
/// current directory for the whole process; it restores both in finally.
/// </summary>
[CollectionDefinition("no typst", DisableParallelization = true)]
public class NoTypstCollection;

[Collection("no typst")]
public class PdfNoTypstTests
{
    [Fact]
    public async Task NoTypstFoundIsNotChecked()
    {
        var (path, folder) = (Environment.GetEnvironmentVariable("PATH"), Environment.CurrentDirectory);
        try
        {
            Environment.SetEnvironmentVariable("PATH", "");
            Environment.CurrentDirectory = Path.GetTempPath();
            // With PATH empty and the temp folder as the working directory, typst cannot be
            // located, so the report says the PDF went unchecked instead of failing.
            var report = await PdfCheck.CheckAsync("%PDF-1.7 /Type /Page"u8.ToArray(), new PdfCheckOptions { TypstSource = "Hi" });
            Assert.StartsWith("NOT CHECKED: typst was not found", report.Summary);
        }
        finally { (Environment.CurrentDirectory, _) = (folder, 0); Environment.SetEnvironmentVariable("PATH", path); }
    }
}
