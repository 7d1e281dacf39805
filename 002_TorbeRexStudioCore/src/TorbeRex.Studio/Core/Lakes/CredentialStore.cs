using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>
/// Credentials for lake addresses, kept in a per-user store outside the
/// project's folders.
/// </summary>
public static class CredentialStore
{
    /// <summary>One stored credential.</summary>
    /// <param name="Source">The address the credential is kept against.</param>
    /// <param name="Auth">How the service expects callers to sign.</param>
    /// <param name="User">The name part of a user:password pair.</param>
    /// <param name="Secret">The key or password itself.</param>
    /// <param name="Problem">Why <c>Secret</c> is absent, when that is what it is.</param>
    public sealed record Entry(
        string? Source,
        string? Auth,
        string? User,
        string? Secret,
        string? Problem);

    public static string? StorePath() => throw null!;

    public static Entry? Find(string source, string? store = null) => throw null!;

    /// <summary>Encrypts a secret for the store.</summary>
    public static string? Seal(string secret) => throw null!;
}
