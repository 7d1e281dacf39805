using TorbeRex.Studio.Core.Project;

namespace TorbeRex.Studio.Core.Metadata;

/// <summary>A model brought into a project, and the project it is in.</summary>
public sealed record ModelSummary(StudioProject Project);
