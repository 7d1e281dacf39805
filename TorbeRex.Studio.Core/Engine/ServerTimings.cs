/*
 * Turns a JSON timing payload into a ServerTimings record. The overall ms comes from the root,
 * while the totals and the event list come from its timings object, and each array entry becomes a
 * ServerTimingEvent. A missing property falls back to zero, null or an empty list. A property that
 * is present with the wrong JSON kind makes its JsonElement getter throw instead of defaulting;
 * only job is read with ToString, so it accepts any kind.
 */
using System.Text.Json;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// The positional members hold the totals and events, while the server counters below are
/// init-only, so From fills them in after construction.
/// </summary>
public sealed record ServerTimings(
    double TotalMs,
    double SeMs,
    double FeMs,
    double SeCpuMs,
    int SeQueries,
    int SeCacheHits,
    IReadOnlyList<ServerTimingEvent> Events)
{
    public double ServerMs { get; init; }
    public int ServerQueries { get; init; }
    public int ServerCacheHits { get; init; }
    /// <summary>
    /// Reads timings.eventsNotListed and stays zero when the payload does not carry it.
    /// </summary>
    public long EventsNotListed { get; init; }

    /// <summary>Reads the timing payload: the overall <c>ms</c> from the root, the engine totals and events from its <c>timings</c> object.</summary>
    public static ServerTimings From(JsonElement root) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty("timings", out var t)
            ? new(
                root.TryGetProperty("ms", out var ms) ? ms.GetDouble() : 0,
                t.TryGetProperty("seMs", out var se) ? se.GetDouble() : 0,
                t.TryGetProperty("feMs", out var fe) ? fe.GetDouble() : 0,
                t.TryGetProperty("seCpuMs", out var cpu) ? cpu.GetDouble() : 0,
                t.TryGetProperty("seQueries", out var q) ? q.GetInt32() : 0,
                t.TryGetProperty("seCacheHits", out var h) ? h.GetInt32() : 0,
                t.TryGetProperty("events", out var ev) && ev.ValueKind == JsonValueKind.Array
                        ? ev.EnumerateArray().Select(e => new ServerTimingEvent(
                            e.TryGetProperty("line", out var l) ? l.GetInt32() : 0,
                            e.TryGetProperty("subclass", out var s) ? s.GetString() ?? "" : "",
                            e.TryGetProperty("startMs", out var st) ? st.GetDouble() : 0,
                            e.TryGetProperty("durationMs", out var d) ? d.GetDouble() : 0,
                            e.TryGetProperty("cpuMs", out var c) ? c.GetDouble() : 0,
                            e.TryGetProperty("rows", out var r) ? r.GetInt64() : 0,
                            e.TryGetProperty("kb", out var k) ? k.GetDouble() : 0,
                            e.TryGetProperty("text", out var txt) ? txt.GetString() : null)
                        {
                            Partitions = e.TryGetProperty("partitions", out var p) ? p.GetInt32() : 0,
                            ScanLine = e.TryGetProperty("scanLine", out var scan) ? scan.GetInt32() : 0,
                            Server = e.TryGetProperty("server", out var svr) && svr.GetBoolean(),
                            WaitMs = e.TryGetProperty("waitMs", out var wait) ? wait.GetDouble() : 0,
                            Id = e.TryGetProperty("id", out var id) ? id.GetString() : null,
                            Job = e.TryGetProperty("job", out var job) ? job.ToString() : null,
                            Operation = e.TryGetProperty("operation", out var op) ? op.GetString() : null,
                            Step = e.TryGetProperty("step", out var step) ? step.GetString() : null,
                            ObjectType = e.TryGetProperty("objectType", out var ot) ? ot.GetString() : null,
                            ObjectName = e.TryGetProperty("objectName", out var on) ? on.GetString() : null
                        }).ToList()
                        : [])
            {
                // The four server counters are set in an object initializer, after the constructor
                // runs. For {"ms":12.5,"timings":{"seMs":4}}, TotalMs is 12.5, SeMs is 4, every
                // other number is 0 and there are no events. A root that is not an object, or has
                // no timings, gives all zeros even when it carries ms.
                ServerMs = t.TryGetProperty("serverMs", out var srv) ? srv.GetDouble() : 0,
                ServerQueries = t.TryGetProperty("serverQueries", out var sq) ? sq.GetInt32() : 0,
                ServerCacheHits = t.TryGetProperty("serverCacheHits", out var sch) ? sch.GetInt32() : 0,
                EventsNotListed = t.TryGetProperty("eventsNotListed", out var nl) ? nl.GetInt32() : 0
            }
            : new(0, 0, 0, 0, 0, 0, []);
}
