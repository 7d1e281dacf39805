namespace TorbeRex.Studio.Core.Queries;

/// <summary>Reads the keys of an ODBC source's address.</summary>
public static class OdbcConnectors
{
    /// <summary>A key's value: from an odbc:// URL's query string, else from a <c>K=V;</c> connection string; null when absent.</summary>
    public static string? QueryParam(string urlOrConnectionString, string key)
    {
        // "://" anywhere marks a URL. A URL without '?' has no keys.
        var url = urlOrConnectionString.Contains("://", StringComparison.Ordinal);
        var q = urlOrConnectionString.IndexOf('?');
        if (url && q < 0) return null;
        foreach (var part in (url ? urlOrConnectionString[(q + 1)..] : urlOrConnectionString).Split(url ? '&' : ';'))
        {
            var eq = part.IndexOf('=');
            if (eq < 0) continue;
            var name = part[..eq].Trim();
            var value = part[(eq + 1)..].Trim();
            if (url) (name, value) = (Uri.UnescapeDataString(name), Uri.UnescapeDataString(value));
            // Names compare case-sensitively, and the first match wins. A connection-string value
            // in braces loses them: "Driver={X}" gives "X".
            if (name == key) return url || !(value.StartsWith('{') && value.EndsWith('}')) ? value : value[1..^1];
        }
        return null;
    }
}
