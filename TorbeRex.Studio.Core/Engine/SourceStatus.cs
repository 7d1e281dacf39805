using System;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// One source's credential status — a snapshot. CredentialFor names the
/// source whose credentials apply.
/// </summary>
public sealed record SourceStatus(
    string Name, string Provider, string Url,
    string Source, string Auth, string User, string Updated,
    string? CredentialFor)
{
    /// <summary>A source's load status: loaded, failed..., the engine's message and the path to fix.</summary>
    public SourceStatus(string name, string status, string? message, string? fixPath)
        : this(name, "", "", "", "", "", "", null) => (Status, Message, FixPath) = (status, message, fixPath);

    /// <summary>
    /// Only the load-status constructor sets these three. A credential snapshot keeps Status "" and
    /// leaves Message and FixPath null, while the load-status form leaves every credential field ""
    /// and CredentialFor null.
    /// </summary>
    public string Status { get; } = "";
    public string? Message { get; }
    public string? FixPath { get; }

    /// <summary>Credentials are stored or held by the session.</summary>
    public bool HasCredentials =>
        string.Equals(Source, "stored", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Source, "session", StringComparison.OrdinalIgnoreCase);

    /// <summary>Credentials live at server scope.</summary>
    public bool ServerWide =>
        string.Equals(Source, "server scope", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One credential as the engine knows it — source, its key, kind of sign-in, user
/// and whether a secret is held — but never the value.
/// </summary>
public sealed record StoredCredential(string Source, string SourceKey, string Kind, string User,
    bool HasSecret);
