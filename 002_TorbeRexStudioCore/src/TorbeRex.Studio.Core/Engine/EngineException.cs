using System;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// Raised when the engine reports an error or isn't available.
///
/// <see cref="Exception.Message"/> is a short classification; <see cref="Details"/> carries the
/// engine's own wording verbatim. A host renders Details when it has it and
/// falls back to Message otherwise.
/// </summary>
public class EngineException : Exception
{
    public EngineException() { }

    public EngineException(string message) : base(message) { }

    public string? Details { get; init; }
}

/// <summary>
/// Excel open credentials. Empty fields leave the engine's default.
/// </summary>
public sealed record ExcelPass(string? User = null, string? Password = null, string? Catalog = null);

/// <summary>
/// View-as state the host passes to connect: roles, user (DAX USERNAME())
/// and custom data (CUSTOMDATA()).
/// </summary>
public sealed record ViewAs(string? Roles = null, string? User = null, string? CustomData = null)
{
    /// <summary>True when no identity is set — nothing to stamp or reset.</summary>
    public bool IsEmpty =>
        (Roles ?? "").Trim().Length == 0
        && (User ?? "").Trim().Length == 0
        && (CustomData ?? "").Trim().Length == 0;
}

/// <summary>
/// Provider token handed into connect. Expires is metadata for status UI.
/// </summary>
public sealed record EntraToken(string Value, DateTimeOffset Expires, string? Account = null);

/// <summary>
/// A source needs credentials the engine doesn't have. <see cref="SourceKey"/>
/// names the source so the host can ask for them and push them again.
/// </summary>
public sealed class NeedsCredentialsException : EngineException
{
    public NeedsCredentialsException(string message, string? sourceKey) : base(message)
    {
        SourceKey = sourceKey;
    }

    /// <summary>Names the source that must be re-pushed.</summary>
    public string? SourceKey { get; }
}
