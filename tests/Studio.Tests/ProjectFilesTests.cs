/*
 * Checks two helpers. PbitFile reads the model schema and the report page count from a .pbit zip
 * and gives null for a file that is not a zip. PickerColors parses, normalises, shades and
 * converts colour strings.
 */
using System.IO.Compression;
using System.Text;
using TorbeRex.Studio.Core.Project;

namespace Studio.Tests;

public class ProjectFilesTests
{
    [Fact]
    public void PackageGivesItsSchemaAndPageCount()
    {
        var pbit = Path.Combine(Directory.CreateTempSubdirectory().FullName, "model.pbit");
        using (var zip = ZipFile.Open(pbit, ZipArchiveMode.Create))
        {
            // The schema entry is UTF-16 with a byte order mark, and DataModelSchema returns the
            // text without the mark.
            using (var w = zip.CreateEntry("DataModelSchema").Open()) w.Write(Encoding.Unicode.GetBytes("\uFEFF{\"name\":\"Sales\"}"));
            using (var w = zip.CreateEntry("Report/report.json").Open()) w.Write(Encoding.UTF8.GetBytes("""{"sections":[{},{},null]}"""));
        }
        Assert.Equal("{\"name\":\"Sales\"}", PbitFile.DataModelSchema(pbit));
        // Three sections, one of them null, count as two pages.
        Assert.Equal(2, PbitFile.ReportPages(pbit));

        var layout = Path.ChangeExtension(pbit, ".layout.pbit");
        using (var zip = ZipFile.Open(layout, ZipArchiveMode.Create))
        using (var w = zip.CreateEntry("Report/Layout").Open()) w.Write(Encoding.Unicode.GetBytes("""{"sections":[{},{},{}]}"""));
        Assert.Equal(3, PbitFile.ReportPages(layout));

        var broken = Path.ChangeExtension(pbit, ".broken.pbit");
        File.WriteAllText(broken, "not a zip");
        Assert.Null(PbitFile.DataModelSchema(broken));
        Assert.Null(PbitFile.ReportPages(broken));
    }

    [Fact]
    public void PickerColorsParseConvertAndShade()
    {
        Assert.True(PickerColors.TryParse("#80FF0000", out var red));
        Assert.Equal(new Argb(0x80, 255, 0, 0), red);
        Assert.Equal("#00FF80", PickerColors.Normalize("0x00ff80"));
        Assert.Equal("#000000", PickerColors.Normalize("teal"));
        // Shade level 1 moves each channel 60% of the way to 255, so 0 becomes 153, hex 99.
        Assert.Equal("#FF9999", PickerColors.Shade("#FF0000", 1));
        // The two spellings of one blue make a single entry after white and black, shown as
        // #3333FF.
        Assert.Equal(["#FFFFFF", "#000000", "#3333FF"], PickerColors.TopRow(["#0000ff", "#0000FF"]));
        Assert.Equal(Argb.Rgb(0, 255, 0), PickerColors.FromHsv(120, 1, 1));
        Assert.Equal((240.0, 1.0, 0.5), PickerColors.ToHsl(Argb.Rgb(0, 0, 255)));
        Assert.Throws<FormatException>(() => PickerColors.Shade("teal", 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => PickerColors.Shade("#FF0000", 10));
    }
}
