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
    /// <summary>Credentials are stored or held by the session.</summary>
    public bool HasCredentials =>
        string.Equals(Source, "stored", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Source, "session", StringComparison.OrdinalIgnoreCase);

    /// <summary>Credentials live at server scope.</summary>
    public bool ServerWide =>
        string.Equals(Source, "server scope", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One credential as the engine knows it — source, auth, user, scope and
/// last update — but never the value.
/// </summary>
public sealed record StoredCredential(string Source, string Auth, string User,
    string Scope, string Updated);
