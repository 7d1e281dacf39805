using TorbeRex.Connections;
using TorbeRex.Studio.Core.Project;

namespace TorbeRex.ETL;

/// <summary>What an import records of where a project's tables and rows come from, in its source catalog.</summary>
public static class ImportSources
{
    /// <summary>The table sources the caller chose.</summary>
    public static void TableSources(StudioProject p, IReadOnlyList<(string Table, string Source)>? sources) =>
        Change(p.Directory!, catalog => { foreach (var (table, source) in sources ?? []) catalog.Set(table, source); });

    /// <summary>That the rows of <paramref name="originKey"/> are copied from <paramref name="copyFrom"/>.</summary>
    public static void RowsFrom(StudioProject p, string folder, string copyFrom, string originKey) =>
        Change(folder, catalog => catalog.RowsFrom[originKey] = copyFrom);

    /// <summary>
    /// Copies the Desktop copy's rows into the project's <c>data</c> folder; a template's rows are
    /// not copied but read where the copy holds them.
    /// </summary>
    public static void Rows(StudioProject p, string folder, string originKey, DesktopCopy? rows, bool pbit)
    {
        // With no Desktop copy, nothing is copied and the catalog is left alone.
        if (rows is null)
        {
            return;
        }

        // A template's rows are not copied, but the catalog still records the copy's folder as
        // where they came from.
        if (!pbit)
        {
            PageImport.CopyFolder(rows.Folder, Path.Combine(folder, "data"));
        }

        Change(folder, catalog => catalog.RowsFrom[originKey] = rows.Folder);
    }

    /// <summary>Each table of the Desktop copy read from its rows: the project's data, or for a template the copy's own file.</summary>
    public static void TableFiles(StudioProject p, string folder, string originKey, DesktopCopy? rows, bool pbit) =>
        Change(folder, catalog =>
        {
            foreach (var file in rows?.Tables ?? [])
            {
                // The table name is the file name without its extension. Non-template tables all
                // point at "<project>/data", a relative source led by the project name, which
                // RelocateInto rewrites.
                catalog.Set(Path.GetFileNameWithoutExtension(file), pbit ? file : $"{p.Name}/data");
            }
        });

    /// <summary>The item the project was made from.</summary>
    public static void Origin(StudioProject p, string origin) => Change(p.Directory!, catalog => catalog.Origin = origin);

    /// <summary>
    /// Each change reloads and saves the catalog, so consecutive calls build on each other.
    /// TableSources and Origin use the project's Directory, and the others use the folder passed
    /// in.
    /// </summary>
    private static void Change(string folder, Action<TorbeRexSourceCatalog> change)
    {
        var catalog = TorbeRexSourceCatalog.Load(folder);

        change(catalog);
        catalog.Save(folder);
    }
}
