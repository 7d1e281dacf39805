using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorbeRex.Studio.Core.Prediction;

/// The published file scored on a fresh copy: people query the published file, so only that path is scored.
public sealed record TrialScoring(int Version, string ScoreAt, long? Rows, DateTime? AsOf, string? Error);
