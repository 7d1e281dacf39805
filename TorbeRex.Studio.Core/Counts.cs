namespace TorbeRex.Studio.Core;

/// <summary>Counts in words.</summary>
public static class Counts
{
    /// <summary>A count with what it counts: "2 new".</summary>
    public static string InWords(string word, int count) => $"{count} {word}";
}

/// <summary>A wait in steps of <c>seconds</c>, for <c>maxSeconds</c> at most.</summary>
public sealed class Wait(int seconds, int maxSeconds)
{
    private int waited;

    public static Wait For(int seconds, int maxSeconds) => new(seconds, maxSeconds);

    /// <summary>Whether one more step fits in the wait; each call takes a step.</summary>
    public bool Go() => (waited += seconds) <= maxSeconds;
}
