using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorbeRex.Studio.Core.Security;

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

    /// <summary>The store file: a JSON list of entries whose secrets are sealed; null when the user has no local folder.</summary>
    public static string? StorePath() => Path.Join(StudioPaths.UserLocal, "lake-credentials.json");

    /// <summary>The entry kept against the address or the longest address above it, its secret unsealed.</summary>
    public static Entry? Find(string source, string? store = null)
    {
        string? path = store ?? StorePath();
        // With no store file, nothing is found; the file is not created here.
        if (path is null || !File.Exists(path)) return null;
        string want = source.TrimEnd('/');
        Entry? e = (JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? [])
            .Where(e => e.Source?.TrimEnd('/') is { } s && (want == s || want.StartsWith(s + "/", StringComparison.Ordinal)))
            .MaxBy(e => e.Source!.Length);
        // With no match, or a match with no secret, the entry is returned as stored.
        if (e?.Secret is null) return e;
        try { return e with { Secret = Encoding.UTF8.GetString(UserSeal.Unseal(Convert.FromBase64String(e.Secret))) }; }
        catch (Exception x) when (x is CryptographicException or FormatException)
        {
            // Bad base64 or a seal that will not open keeps the entry, with its secret dropped and
            // Problem telling the user why.
            return e with { Secret = null, Problem = "The secret was sealed for another user or machine: enter it again." };
        }
    }

    /// <summary>Encrypts a secret for the store.</summary>
    public static string? Seal(string secret) => secret == "" ? null : Convert.ToBase64String(UserSeal.Seal(Encoding.UTF8.GetBytes(secret)));
}
