/*
 * row counts keyed by table, with the time they were read.
 */
namespace TorbeRex.Studio.Core.Engine;

public sealed record LiveRowCounts(IReadOnlyDictionary<string, long> Tables, DateTime ReadUtc);
