namespace TorbeRex.Studio.Core.Privacy;

/// <summary>The pseudonymizer of one agent exchange.</summary>
public sealed class Pseudonymizer;

/// <summary>One piece of personal data a detector found: where it starts, how long it is, and its kind.</summary>
public sealed record PiiSpan(int Start, int Length, string Kind);
