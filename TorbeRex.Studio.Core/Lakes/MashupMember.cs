namespace TorbeRex.Studio.Core.Lakes;

/// <summary>One member of a section document — its name, its expression, and whether it is shared.</summary>
public sealed class MashupMember
{
    /// <summary>The member's attributes, as written before it.</summary>
    public string? Attributes { get; set; }

    /// <summary>Whether the member is declared <c>shared</c>.</summary>
    public bool Shared { get; set; }

    /// <summary>The member's name.</summary>
    public required string Name { get; set; }

    /// <summary>The member's expression.</summary>
    public required string Expression { get; set; }
}
