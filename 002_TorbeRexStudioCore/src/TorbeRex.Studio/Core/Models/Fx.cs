namespace TorbeRex.Studio.Core.Engine;

/// <summary>A DAX function with its minimum and maximum argument counts. <see cref="Table"/> marks a function whose first argument is a table expression.</summary>
public sealed record DaxFunction(string Name, int MinArgs, int MaxArgs, bool Table = false);

/// <summary>An error or warning with its 1-based line and column inside the submitted expression.</summary>
public sealed record DaxIssue(string Message, int Line, int Col)
{
    public bool Warning { get; init; }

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
