namespace TorbeRex.Studio.Core.Engine;

/// <summary>A DAX function with its minimum and maximum argument counts. <see cref="Table"/> marks a function whose first argument is a table expression.</summary>
public sealed record DaxFunction(string Name, int MinArgs, int MaxArgs, bool Table = false)
{
    /// <summary>As the engine lists it: the name and its syntax.</summary>
    public DaxFunction(string name, string syntax) : this(name, 0, 0) => Syntax = syntax;
    /// <summary>
    /// Syntax is "" for the counts constructor. The name-and-syntax constructor leaves both counts
    /// at 0.
    /// </summary>
    public string Syntax { get; } = "";
}

/// <summary>An error or warning with its 1-based line and column inside the submitted expression.</summary>
public sealed record DaxIssue(string Message, int Line, int Col)
{
    public bool Warning { get; init; }

    /// <summary>As the engine's check answers: a code and the offsets of the span it points at in <paramref name="text"/>.</summary>
    public DaxIssue(string code, int start, int end, string message, string text)
        : this(message, text[..start].Count(c => c == '\n') + 1, start - text[..start].LastIndexOf('\n')) => (Code, End) = (code, end);
    public string? Code { get; }
    public int End { get; }

    /// <summary>The character offset in <paramref name="text"/>.</summary>
    public int OffsetIn(string text)
    {
        var newlines = 0;
        var index = 0;
        while (newlines < Line - 1 && index < text.Length)
            if (text[index++] == '\n') newlines++;
        return index + Col - 1;
    }
}
