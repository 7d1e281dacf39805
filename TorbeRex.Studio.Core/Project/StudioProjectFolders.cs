using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Project;

/// <summary>Where a project keeps its working files: the folder a pulled version is put into.</summary>
public sealed record ProjectState(string Folder);

public sealed partial class StudioProject
{
    /// <summary>The project's own <c>.torberex/</c> folder, where its records live.</summary>
    public string Owner => Path.Combine(Directory!, TorbeRexProject.FileName);

    /// <summary>The project's working files: its folder.</summary>
    public ProjectState State => new(Directory!);
}
