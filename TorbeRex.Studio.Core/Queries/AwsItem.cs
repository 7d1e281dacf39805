namespace TorbeRex.Studio.Core.Queries;

/// <summary>
/// One data source found in an AWS account: what kind it is, its name,
/// a line of detail, its region, the kind of source it connects as, the
/// values a connection needs, and an optional note.
/// </summary>
public sealed record AwsItem(
    string Kind,
    string Name,
    string Detail,
    string Region,
    string SourceKind,
    Dictionary<string, string> Values,
    string? Note);
