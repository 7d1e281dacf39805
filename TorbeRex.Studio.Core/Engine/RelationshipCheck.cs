using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Scripting;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// asks which relationships cannot do their job before a context may
/// be published. A bad one is enough: one column is written against
/// several tables, and two paths between two tables can only ever add
/// up. The engine knows the model and the modelling and the data, so
/// the engine is asked; the studio renders the answer and never invents
/// one.
/// </summary>
/// <param name="Code">one of <see cref="RelationshipFindings"/>.</param>
/// <param name="From">
/// the fact that is the same twice. A conformed customer nobody
/// drew as shared - said once, however many tables carry a column
/// with its name.
/// </param>
/// <param name="Relationships">the relationships to look at and, of them, at most one to delete.</param>
public sealed partial record RelationshipProblem(
    string Code,
    string Message,
    string? From,
    string? To,
    IReadOnlyList<RelationshipRef> Relationships,
    RelationshipFix Fix)
{
    /// <summary>
    /// FromLog looks for this anywhere in a line, so a timestamp or level may come before it.
    /// </summary>
    public const string LogPrefix = "relationships: ";

    /// <summary>
    /// what <c>oxbi check</c> and <c>oxbi run</c> answer with.
    /// </summary>
    public const int ExitCode = 6;

    /// <summary>reads the JSON lines off <c>oxbi check --json</c>.</summary>
    public static RelationshipProblem? Parse(string json)
    {
        // Splits on '\n' only. A trailing '\r' goes with the Trim. The first failing line with the
        // relationships code wins, and later ones are ignored.
        foreach (var line in json.Split('\n'))
        {
            var t = line.Trim();
            // Only lines starting with '{' are parsed, so plain-text output never reaches the JSON
            // reader.
            if (t.Length == 0 || t[0] != '{') continue;
            var n = Json.TryRead(t);
            // A status other than "fail", or none at all, skips the line even if it carries the
            // code.
            if (n["status"]?.GetValue<string>() != "fail") continue;
            if (n["error"] is JsonObject e && string.Equals(
                    e["code"]?.GetValue<string>(),
                    RelationshipFindings.Code,
                    StringComparison.Ordinal))
                return FromJson(e);
        }
        // Null for empty input or when no line holds the finding. ReadJsonAsync then falls through
        // to its generic error handling.
        return null;
    }

    public string DialogTitle
    {
        get
        {
            return "This context may not be published. oxbi check refused it.";
        }
    }

    public string DialogText
    {
        get
        {
            // Fix renders through RelationshipFix.ToString, which is its Text only; the deletable
            // names are not listed. For example, Message "A" and Fix text "B" give "A\n\nB".
            return $"{Message}\n\n{Fix}";
        }
    }

    public string NotPublished
    {
        get
        {
            return "its relationships were not checked for problems";
        }
    }

    public string FixButton
    {
        get
        {
            // Only the first deletable relationship is offered, matching the rule that at most one
            // is deleted.
            if (Fix.Deletable.Count > 0)
                return $"&Delete {Fix.Deletable[0]} and publish";
            // spelled out rather than read off the reason, so the word
            // in the message cannot drift away from the action on it.
            const string costing = "ESP, write-back or default";
            return $"&Switch {costing} off and publish";
        }
    }

    /// <summary>
    /// the same verdict, read off a model that ran once. What the
    /// default port records starts with no engine behind it, so its
    /// own file is the one place the answer can be had.
    /// </summary>
    public static RelationshipProblem? FromLog(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            // Matched ordinally, so the prefix's case and spacing must be exact.
            var i = line.IndexOf(LogPrefix, StringComparison.Ordinal);
            if (i < 0) continue;
            // For example, "info relationships: {...}" leaves "{...}" to parse.
            var t = line[(i + LogPrefix.Length)..].Trim();
            // the log gives the same paragraph a second time, under
            // "error:" - the exit code was the engine's own word for it
            if (t.Length == 0 || t[0] != '{') continue;
            var n = Json.TryRead(t);
            // In the log the finding object stands alone, with no status or error wrapper as in
            // Parse, so the code is read from its top level.
            if (n["code"]?.GetValue<string>() != RelationshipFindings.Code) continue;
            return FromJson(n);
        }
        return null;
    }

    /// <summary>
    /// Missing strings become "" while From and To stay null. Entries in relationships that are not
    /// objects are dropped, and null deletable entries become "".
    /// </summary>
    private static RelationshipProblem FromJson(JsonObject error) => new(
        error["code"]?.GetValue<string>() ?? "",
        error["message"]?.GetValue<string>() ?? "",
        error["from"]?.GetValue<string>(),
        error["to"]?.GetValue<string>(),
        [.. (error["relationships"] as JsonArray ?? []).OfType<JsonObject>().Select(r => new RelationshipRef(
            r["name"]?.GetValue<string>() ?? "", r["from"]?.GetValue<string>() ?? "", r["to"]?.GetValue<string>() ?? ""))],
        new RelationshipFix(error["fix"]?["text"]?.GetValue<string>() ?? "",
            [.. (error["fix"]?["deletable"] as JsonArray ?? []).Select(d => d?.GetValue<string>() ?? "")]));
}

/// <summary>the finding codes the engine's relationship check answers with.</summary>
public static class RelationshipFindings
{
    /// <summary>
    /// Compared ordinally in Parse and FromLog, so case must match exactly.
    /// </summary>
    public const string Code = "relationships";
}

/// <summary>one relationship to look at: its name and the columns it joins.</summary>
public sealed record RelationshipRef(string Name, string From, string To);

/// <summary>what would mend it, in words, and the relationships that may be deleted for it.</summary>
public sealed record RelationshipFix(string Text, IReadOnlyList<string> Deletable)
{
    public override string ToString() => Text;
}
