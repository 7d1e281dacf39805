namespace TorbeRex.Studio.Core.Queries;

/// <summary>Where the user's catalogs live.</summary>
public static class QueryCatalogs
{
    /// <summary>The folder the user's projects are made in by default, under the user's profile.</summary>
    public static string UserProjects =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TorbeRex Studio", "Projects");
}
