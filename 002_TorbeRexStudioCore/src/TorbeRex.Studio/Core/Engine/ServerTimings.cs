using System.Text.Json;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>One engine event from the server's timing payload, in milliseconds.</summary>
public sealed record ServerTimingEvent(
    int Line,
    string Subclass,
    double StartMs,
    double DurationMs,
    double CpuMs,
    long Rows,
    double Kb,
    string? Text)
{
    public int Partitions { get; init; }
    public int ScanLine { get; init; }
    public bool Server { get; init; }
    public double WaitMs { get; init; }
    public string? Id { get; init; }
    public double Parallelism => DurationMs <= 0 ? 0 : CpuMs / DurationMs;
}

/// <summary>The machine the profile ran on: CPU, instruction sets, memory and the engine's footprint.</summary>
public sealed record MachineInfo(
    string Computer,
    string Cpu,
    int Cores,
    int Logical,
    IReadOnlyList<string> Instructions,
    string SimdPath,
    string SimdBest,
    string SimdLoweredBy)
{
    public long MemoryInstalled { get; init; }
    public long MemoryTotal { get; init; }
    public long MemoryInUse { get; init; }
    public long CommitLimit { get; init; }
    public long CommitInUse { get; init; }
    public long EnginePrivate { get; init; }
    public MachineLive? Live { get; init; }
}

/// <summary>One engine process with its own footprint.</summary>
public sealed record MachineLive(
    string Source,
    string Address,
    string Server,
    string Database,
    string Kind,
    bool Local)
{
    public string? ServerProcess { get; init; }
    public long ServerPrivate { get; init; }
}
