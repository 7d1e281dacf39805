// Connects an EngineClient to an engine, waits until it is healthy, and prints the model's tables
// and the rows of one DAX and one DuckDB query.
// Usage: EngineExample <address> <key> [dax] [sql]
using TorbeRex.Studio.Core.Engine;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: EngineExample <address> <key> [dax] [sql]");
    // Exit code 2 marks a usage error.
    return 2;
}
using var engine = new EngineClient(new Uri(args[0]), args[1]);
await engine.WaitHealthyAsync();

var model = await engine.GetModelAsync();
Console.WriteLine($"model {model.Name}");
foreach (var table in model.Tables)
    Console.WriteLine($"  {table.Name}: {table.RowsText} rows, columns {string.Join(", ", table.Columns.Select(c => c.Name))}");

// Without a DAX argument the whole first table is evaluated; with no tables no query is sent.
var dax = args.ElementAtOrDefault(2) ?? (model.Tables.Count > 0 ? $"EVALUATE '{model.Tables[0].Name}'" : null);
if (dax is not null) Print(dax, await engine.DaxAsync(dax));
// The table name is double-quoted as a DuckDB identifier.
var sql = args.ElementAtOrDefault(3) ?? (model.Tables.Count > 0 ? $"SELECT count(*) AS n FROM \"{model.Tables[0].Name}\"" : null);
if (sql is not null) Print(sql, await engine.DuckDbAsync(sql, 1000, model: true));
return 0;

static void Print(string query, QueryResult result)
{
    Console.WriteLine($"{query}  ({string.Join(", ", result.EngineTypes)})");
    foreach (var row in result.Rows) Console.WriteLine("  " + string.Join(" | ", row.Select(v => v.ToString())));
}
