namespace TorbeRex.Studio.Core.Privacy;

/// <summary>The pseudonymizer of one agent exchange: the names it is seeded with, and the Presidio detector when one is configured.</summary>
public sealed class Pseudonymizer(IReadOnlyCollection<string> seeds, IPiiDetector? presidio = null)
{
    public IReadOnlyCollection<string> Seeds => seeds;
    public IPiiDetector? Presidio => presidio;
}

/// <summary>One piece of personal data a detector found: where it starts, how long it is, and its kind.</summary>
public sealed record PiiSpan(int Start, int Length, string Kind);
