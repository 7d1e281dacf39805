using System;
using System.Text.Json.Nodes;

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

    /// <param name="recoverable">a retry may succeed, as when the engine is still starting.</param>
    public EngineException(string message, string engine, bool recoverable) : base(message) => (Engine, Recoverable) = (engine, recoverable);

    /// <summary>
    /// Set only by the three-argument constructor. Otherwise Engine is null and Recoverable is
    /// false.
    /// </summary>
    public string? Engine { get; }
    public bool Recoverable { get; }

    /// <summary>
    /// Init-only, so it is given in an object initializer after construction, as the client and the
    /// subclasses do.
    /// </summary>
    public string? Details { get; init; }
}

/// <summary>
/// What Excel needs to open the model: a shareable URL, the source bundle and the bundle's file name.
/// </summary>
public sealed record ExcelPass(string Url, string Bundle, string FileName);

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

    /// <summary>
    /// Null members are written as JSON nulls rather than left out, so the engine always sees all
    /// three keys.
    /// </summary>
    public JsonNode ToJson() => new JsonObject { ["roles"] = Roles, ["user"] = User, ["customData"] = CustomData };
}

/// <summary>
/// Provider token handed into connect. Expires is metadata for status UI.
/// </summary>
public sealed record EntraToken(string Value, DateTimeOffset Expires, string? Account = null)
{
    /// <summary>Adds the token and when it runs out to a request body.</summary>
    public static void StampTimeout(JsonObject body, EntraToken token)
    {
        // The token value goes as-is. The expiry goes as Unix seconds, and any fraction of a
        // second is dropped.
        body["token"] = token.Value;
        body["expires"] = token.Expires.ToUnixTimeSeconds();
    }
}

/// <summary>
/// A source needs credentials the engine doesn't have. <see cref="SourceKey"/>
/// names the source so the host can ask for them and push them again.
/// </summary>
public sealed class NeedsCredentialsException : EngineException
{
    /// <summary>
    /// Uses the message-only base, so Engine stays null and Recoverable false. A retry needs
    /// credentials pushed first.
    /// </summary>
    public NeedsCredentialsException(string message, string? sourceKey) : base(message)
    {
        SourceKey = sourceKey;
    }

    /// <summary>Names the source that must be re-pushed.</summary>
    public string? SourceKey { get; }
}
