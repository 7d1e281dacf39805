namespace TorbeRex.Studio.Core.Lakes;

/// <summary>
/// The keys a lake address is looked up by: its kind, catalog, storage and
/// data, and whether it lies off this machine.
/// </summary>
public sealed record LakeKeys(
    string? Kind,
    string? Catalog,
    string? CatalogUrl,
    string? Storage,
    string? StorageUrl,
    string? Data,
    bool OffMachine);
