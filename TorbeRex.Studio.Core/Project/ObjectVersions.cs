namespace TorbeRex.Studio.Core.Project;

/// <summary>
/// The body of an object as it stood at a version. Equality is what makes an edit a no-op: building the same
/// object again gives the same answer.
/// </summary>
public sealed record ObjectVersion(ProjectVersion? Version, string? Expression);

/// <summary>A numbered version of the project.</summary>
public sealed record ProjectVersion(int Number);
