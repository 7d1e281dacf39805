using System.Text.RegularExpressions;

namespace TorbeRex.Studio.Core;

/// <summary>The names and places Studio gives things.</summary>
public static partial class StudioPaths
{
    /// <summary>A query's name as a dependency label: trimmed, with each run of white space one space.</summary>
    public static string NormalizeDependency(string name) => Spaces().Replace(name.Trim(), " ");

    /// <summary>
    /// \s also matches tabs and line breaks, so "  Sales \t Orders " becomes "Sales Orders".
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>A name as a plain identifier: each run of other characters one underscore, never empty, never led by a digit.</summary>
    public static string GeneratedIdentifier(string name)
    {
        // \w includes Unicode letters and digits, so "Øre" stays as it is. "9 sales-total" becomes
        // "9_sales_total" and then "_9_sales_total".
        var id = NonWord().Replace(name, "_").Trim('_');
        // A name with no word characters, such as "--", trims to "" and comes back as "_".
        return id.Length == 0 || char.IsDigit(id[0]) ? "_" + id : id;
    }

    [GeneratedRegex(@"\W+")]
    private static partial Regex NonWord();

    /// <summary>The user's Studio folder on this machine, outside every project.</summary>
    public static string UserLocal => Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TorbeRex", "Studio");

    /// <summary>The folder on this machine where the user's lake catalogs are kept.</summary>
    public static string LakeCatalogs => Path.Join(UserLocal, "lakes");

    /// <summary>The sealed file of server sign-ins, in Studio's folder of the user's profile.</summary>
    public static string TokensFile => Path.Combine(Home, "server-tokens.sealed");

    /// <summary>Studio's folder in the user's profile.</summary>
    public static string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".torberex");

    /// <summary>Studio's settings file, in its folder.</summary>
    public static string SettingsFile => Path.Combine(Home, "settings.json");
}

/// <summary>The user's own folders.</summary>
public static class AppPath
{
    /// <summary>The user's downloads folder.</summary>
    public static string UserDownloads() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}
