namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// one engine step, grouped by what happened, in what order, and how
/// many times in a row. A long refresh is mostly one group of
/// "command" heads and "Process Done"s, so the eye wants the shape and
/// the count, not the lines themselves.
/// </summary>
public sealed partial record ServerTimingGroup(
    ServerTimingEvent First,
    int Count,
    int LastLine,
    double DurationMs,
    double CpuMs,
    double WaitMs,
    double MaxMs)
{
    /// <summary>an empty list in, an empty list out.</summary>
    public static IReadOnlyList<ServerTimingGroup> Of(
        IReadOnlyList<ServerTimingEvent> events)
    {
        // Only consecutive events fold together. Events A, A, B, A give three groups with counts
        // 2, 1, 1, and output keeps input order.
        var builders = new List<ServerTimingGroup.Builder>();
        foreach (var e in events)
        {
            // a job id is the engine's own - a process and its jobs - so
            // two processes running at once never fold into one another
            var b = builders.LastOrDefault() is { } last
                 && last.First.Job == e.Job
                 && last.First.Operation == e.Operation
                 && last.First.Step == e.Step
                 && last.First.ObjectType == e.ObjectType
                 && last.First.ObjectName == e.ObjectName
                ? last
                : null;
            // Keys compare by string equality with null equal to null, so adjacent events lacking
            // all five fields fold into one group.
            if (b is null)
            {
                b = new ServerTimingGroup.Builder();
                builders.Add(b);
            }
            b.Add(e);
        }
        return builders.Select(b => new ServerTimingGroup(
            b.First,
            b.Count,
            b.LastLine,
            b.Duration,
            b.Cpu,
            b.Wait,
            b.Max)).ToList();
    }

    private sealed partial class Builder
    {
        public ServerTimingEvent First = null!;
        public int Count;
        public int LastLine;
        public double Duration;
        public double Cpu;
        public double Wait;
        public double Max;

        public void Add(ServerTimingEvent e)
        {
            // The group's First is its earliest event, so its Line and Subclass stand for the
            // group. LastLine comes from the most recent event.
            if (Count++ == 0) First = e;
            LastLine = e.Line;
            Duration += e.DurationMs;
            Cpu += e.CpuMs;
            Wait += e.WaitMs;
            // Max starts at 0, so a group whose durations are all zero or negative reports 0.
            Max = Math.Max(Max, e.DurationMs);
        }
    }
}
