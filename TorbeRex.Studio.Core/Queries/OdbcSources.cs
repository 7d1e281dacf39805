namespace TorbeRex.Studio.Core.Queries;

using System.Runtime.InteropServices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// ODBC source enumeration plus DSN connection-string helpers.
/// </summary>
public static class OdbcSources
{
    /// <summary>Installed DSNs as (name, driver), User and System scopes merged (User wins).</summary>
    public static List<(string Name, string Driver)> Dsns()
    {
        var list = new List<(string Name, string Driver)>();
        // The current-user hive is walked before the local-machine one, and a name already listed
        // is skipped, so a user DSN hides a system DSN of the same name whatever its case.
        if (OperatingSystem.IsWindows())
            foreach (var reg in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using var key = reg.OpenSubKey(@"Software\ODBC\ODBC.INI\ODBC Data Sources");
                if (key is null) continue;
                foreach (var name in key.GetValueNames())
                {
                    if (string.IsNullOrWhiteSpace(name) || name == "Default") continue;
                    if (list.Exists(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
                    // The value's data is the driver name; data that is not a string gives an
                    // empty driver.
                    list.Add((name, key.GetValue(name) as string ?? ""));
                }
            }
        else
            UnixOdbc.Dsns(list);
        // Sorting comes after merging, so the order never shows which hive or file a DSN came
        // from.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>Installed ODBC driver names (User + System).</summary>
    public static List<string> Drivers()
    {
        // The Unix map holds section names and library paths as keys, all pointing at section
        // names, so its distinct values are the driver names.
        if (!OperatingSystem.IsWindows())
            return [.. UnixOdbc.Drivers().Values.Distinct(StringComparer.OrdinalIgnoreCase)];
        var list = new List<string>();
        foreach (var reg in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = reg.OpenSubKey(@"Software\ODBC\ODBCINST.INI\ODBC Drivers");
            if (key is null) continue;
            // Names found in both hives are dropped only on an exact, case-sensitive match.
            foreach (var name in key.GetValueNames())
                if (!string.IsNullOrWhiteSpace(name) && !list.Contains(name)) list.Add(name);
        }
        return list;
    }

    /// <summary>The Amazon Athena ODBC driver if installed — default name first, then any match.</summary>
    public static string? AthenaDriver(IEnumerable<string>? drivers = null)
    {
        // Null entries and those without "Athena" in any case are dropped. Among the rest, one
        // containing "Simba" is preferred, otherwise the first in list order, and null is returned
        // when none match. Passing drivers skips reading the registry or files.
        var installed = (drivers ?? Drivers())
            .Where(d => d?.Contains("Athena", StringComparison.OrdinalIgnoreCase) == true).ToList();
        return installed.FirstOrDefault(d => d.Contains("Simba", StringComparison.OrdinalIgnoreCase))
            ?? installed.FirstOrDefault();
    }

    /// <summary>True when <paramref name="driver"/> is an Amazon Athena ODBC driver.</summary>
    public static bool IsAthenaDriver(string? driver)
        => driver?.Contains("Athena", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>"K=V;K=V" into a slot list (null when null or empty).</summary>
    public static List<(string K, string V)>? Parse(string? cs)
    {
        if (string.IsNullOrWhiteSpace(cs)) return null;
        var list = new List<(string, string)>();
        // Every ';' splits, empty segments are skipped, and a segment without '=' becomes a key
        // with an empty value: " DSN = a ;;UID" gives [("DSN", "a"), ("UID", "")].
        foreach (var seg in cs.Split(';'))
        {
            var s = seg.Trim();
            if (s.Length == 0) continue;
            int eq = s.IndexOf('=');
            list.Add(eq < 0 ? (s, "") : (s[..eq].Trim(), s[(eq + 1)..].Trim()));
        }
        // Input made only of separators and spaces, such as ";;", also gives null.
        return list.Count == 0 ? null : list;
    }

    /// <summary>Assemble odbc:// — reference a DSN (known to Power Query) or a raw connection string.</summary>
    public static string BuildUrl(string? dsn, string? connectionString, IEnumerable<(string K, string V)>? more = null)
    {
        var qs = new List<string>();
        if (!string.IsNullOrWhiteSpace(dsn)) qs.Add("dsn=" + Uri.EscapeDataString(dsn));
        if (!string.IsNullOrWhiteSpace(connectionString))
            qs.Add("connectionString=" + Uri.EscapeDataString(connectionString));
        // Extra keys that are blank or contain '&' or '=' are dropped rather than escaped, and a
        // null value is written as an empty one.
        if (more is not null)
            foreach (var (k, v) in more)
                if (!string.IsNullOrWhiteSpace(k) && !k.Contains('&') && !k.Contains('='))
                    qs.Add(Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(v ?? ""));
        return "odbc://localhost?" + string.Join("&", qs);
    }

    /// <summary>(dsn, connectionString, extras) — dsn is null for a DSN-less URL.</summary>
    public static (string? Dsn, string? ConnectionString, List<(string K, string V)>? Extras) Split(string? url)
    {
        if (!IsOdbcUrl(url)) return (null, url, null);
        var dsn = OdbcConnectors.QueryParam(url!, "dsn");
        var cs = OdbcConnectors.QueryParam(url!, "connectionString");
        var extras = new List<(string, string)>();
        // Every query pair other than dsn and connectionString, compared case-sensitively after
        // unescaping, becomes an extra; a pair without '=' gets an empty value.
        int q = url!.IndexOf('?');
        foreach (var seg in q < 0 ? Array.Empty<string>() : url[(q + 1)..].Split('&'))
        {
            if (seg.Length == 0) continue;
            int eq = seg.IndexOf('=');
            string key = Uri.UnescapeDataString(eq < 0 ? seg : seg[..eq]);
            if (!string.Equals(key, "dsn", StringComparison.Ordinal)
                && !string.Equals(key, "connectionString", StringComparison.Ordinal))
                extras.Add((key, eq < 0 ? "" : Uri.UnescapeDataString(seg[(eq + 1)..])));
        }
        return (dsn, cs, extras.Count == 0 ? null : extras);
    }

    /// <summary>DSN-less odbc:// URL → its ODBC connection string (null otherwise).</summary>
    public static string? ConnectionString(string? url)
    {
        var (dsn, cs, _) = Split(url);
        // Because Split passes non-odbc input through, a plain connection string comes back
        // unchanged, while a URL that carries a DSN gives null.
        return dsn is not null ? null : cs;
    }

    /// <summary>The DSN an odbc:// URL references, or null for a DSN-less URL.</summary>
    public static string? DsnOf(string url) => IsOdbcUrl(url) ? OdbcConnectors.QueryParam(url, "dsn") : null;

    /// <summary>True when <paramref name="url"/> is at least an odbc:// URL, even without a DSN.</summary>
    static bool IsOdbcUrl(string? url)
        => url is not null && url.StartsWith("odbc://", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="url"/> is an odbc:// URL and it references the Athena driver by name or by its DSN's driver.</summary>
    public static bool IsAthena(string? url)
    {
        var n = DsnOf(url);
        // For a DSN that is not installed, Find returns the default tuple, whose Driver is null,
        // and IsAthenaDriver(null) is false. Each call reads the DSN list again from the registry
        // or ini files.
        return n is not null && (n.Contains("Athena", StringComparison.OrdinalIgnoreCase)
            || IsAthenaDriver(Dsns().Find(d => string.Equals(d.Name, n, StringComparison.OrdinalIgnoreCase)).Driver));
    }

    /// <summary>
    /// Display label for a connection: the DSN name when the URL has one, otherwise "ODBC · " plus
    /// the first non-empty Server, Data Source or SERVER value of the connection string, and a
    /// generic text when none is found.
    /// </summary>
    public static string NameFor(string url)
    {
        if (DsnOf(url) is { Length: > 0 } name) return name;
        var (_, cs, _) = Split(url);
        foreach (var k in new[] { "Server", "Data Source", "SERVER" })
        {
            var v = OdbcConnectors.QueryParam(cs ?? "", k);
            if (v is { Length: > 0 }) return "ODBC · " + v;
        }
        return "ODBC · custom connection string";
    }
}

/// <summary>unixODBC's ini files: installed drivers and DSNs on Linux and macOS.</summary>
internal static class UnixOdbc
{
    /// <summary>
    /// The user's profile folder, where .odbcinst.ini and .odbc.ini are looked for.
    /// </summary>
    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Driver library path or driver name → driver name, from the odbcinst.ini files.</summary>
    public static Dictionary<string, string> Drivers(IEnumerable<string>? files = null)
    {
        // Keys compare case-insensitively and TryAdd keeps the first value, so earlier files win.
        // A section [PG] with Driver=/usr/lib/libpg.so adds "PG"→"PG" and
        // "/usr/lib/libpg.so"→"PG".
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files ?? DriverFiles())
            foreach (var (section, values) in ReadIni(file))
            {
                // Apart from these two listing sections, each section is taken to be a driver.
                if (string.Equals(section, "ODBC Drivers", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(section, "ODBC", StringComparison.OrdinalIgnoreCase)) continue;
                map.TryAdd(section, section);
                if (values.TryGetValue("Driver", out var library) && library.Length > 0)
                    map.TryAdd(library, section);
            }
        return map;
    }

    /// <summary>Adds the DSNs of the odbc.ini files to <paramref name="list"/>; the user's file wins.</summary>
    public static void Dsns(List<(string Name, string Driver)> list, IEnumerable<string>? sources = null,
        IEnumerable<string>? driverFiles = null)
    {
        var drivers = Drivers(driverFiles);
        foreach (var file in sources ?? SourceFiles())
            foreach (var (section, values) in ReadIni(file))
            {
                // Apart from these two sections, each section is a DSN. Its Driver entry, whether
                // a driver name or a library path, is mapped to the driver name; an unknown entry
                // is kept as written, and a missing one gives "".
                if (string.Equals(section, "ODBC Data Sources", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(section, "ODBC", StringComparison.OrdinalIgnoreCase)) continue;
                // Names already in list, whether from an earlier file or added by the caller, are
                // skipped case-insensitively.
                if (list.Exists(d => string.Equals(d.Name, section, StringComparison.OrdinalIgnoreCase))) continue;
                var driver = values.TryGetValue("Driver", out var value) ? value : "";
                list.Add((section, drivers.TryGetValue(driver, out var driverName) ? driverName : driver));
            }
    }

    /// <summary>
    /// The order sets precedence: the user's file first, then the system locations.
    /// </summary>
    static IEnumerable<string> DriverFiles() => new[]
    {
        Path.Combine(Home, ".odbcinst.ini"),
        "/etc/odbcinst.ini",
        "/usr/local/etc/odbcinst.ini",
        "/opt/homebrew/etc/odbcinst.ini",
    };

    static IEnumerable<string> SourceFiles() => new[]
    {
        Path.Combine(Home, ".odbc.ini"),
        "/etc/odbc.ini",
        "/usr/local/etc/odbc.ini",
        "/opt/homebrew/etc/odbc.ini",
    };

    /// <summary>
    /// Returns sections in file order. A missing file gives an empty list, and an IO or access
    /// error returns the sections read up to that point.
    /// </summary>
    static List<(string Section, Dictionary<string, string> Values)> ReadIni(string path)
    {
        var sections = new List<(string Section, Dictionary<string, string> Values)>();
        if (!File.Exists(path)) return sections;
        try
        {
            Dictionary<string, string>? current = null;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] is '#' or ';') continue;
                // A repeated header adds a second entry; both are walked by the callers.
                if (line[0] == '[' && line[^1] == ']')
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    sections.Add((line[1..^1].Trim(), current));
                    continue;
                }
                int eq = line.IndexOf('=');
                // Key lines before the first header, or with nothing before '=', are ignored; a
                // repeated key keeps its last value.
                if (current is not null && eq > 0)
                    current[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return sections;
    }
}
