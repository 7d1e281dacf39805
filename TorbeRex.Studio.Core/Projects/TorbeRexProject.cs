namespace TorbeRex.Studio.Core.Projects;

/// <summary>What makes a folder a TorbeRex project.</summary>
public static class TorbeRexProject
{
    /// <summary>
    /// The project's own folder inside it (its marker); the trailing slash makes it the zip entry
    /// a shared project carries too.
    /// </summary>
    public const string FileName = ".torberex/";
}
