/*
 * one table's row count and where it came from; null parts are not known.
 */
namespace TorbeRex.Studio.Core.Engine;

public sealed record TableRows(long? Rows, string? RowsAsOf, bool? Live, string? Note)
{
    public const string LiveNote = "rows stay on the server; model_size gives its counts";
}
