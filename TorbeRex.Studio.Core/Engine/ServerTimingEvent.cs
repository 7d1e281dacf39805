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
    /// <summary>
    /// Everything from here down is optional in the payload: missing numbers read 0, Server reads
    /// false, and the strings read null.
    /// </summary>
    public int Partitions { get; init; }
    public int ScanLine { get; init; }
    public bool Server { get; init; }
    public double WaitMs { get; init; }
    public string? Id { get; init; }
    // What the event belongs to: the engine's job, the operation and step, and the object it worked on.
    public string? Job { get; init; }
    public string? Operation { get; init; }
    public string? Step { get; init; }
    public string? ObjectType { get; init; }
    public string? ObjectName { get; init; }
    /// <summary>
    /// CPU time per unit of wall time: 40 ms CPU over 10 ms gives 4. It is 0 when the duration is
    /// zero or negative, so it never divides by zero.
    /// </summary>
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

    /// <summary>The engine's connectors: progressive detection, the optional drivers and each driver's state.</summary>
    public MachineInfo(bool progressiveConnectors, IReadOnlyList<OptionalDriverDefinition> optional, IReadOnlyList<DriverState> drivers)
        : this("", "", 0, 0, [], "", "", "") => (ProgressiveConnectors, OptionalDrivers, Drivers) = (progressiveConnectors, optional, drivers);
    /// <summary>
    /// Set only by the three-argument constructor. The positional constructor leaves this false and
    /// both lists empty, and the three-argument one leaves the machine fields "" and 0.
    /// </summary>
    public bool ProgressiveConnectors { get; }
    public IReadOnlyList<OptionalDriverDefinition> OptionalDrivers { get; } = [];
    public IReadOnlyList<DriverState> Drivers { get; } = [];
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
