using System.Buffers.Text;
using System.Text.Json;

namespace TorbeRex.Studio.Core.Server;

#region OIDC endpoints

/// <summary>OIDC endpoints for an issuer.</summary>
public sealed record OidcEndpoints(string Issuer, string Authorize, string Token, string? UserInfo, string? Revocation)
{
    /// <summary>The endpoints a server's discovery names, or the defaults.</summary>
    public OidcEndpoints(string authorize, string token, string revocation) : this("", authorize, token, null, revocation) { }

    /// <summary>The default paths, for a server whose discovery does not answer.</summary>
    public static OidcEndpoints Default { get; } = new(ServerAuth.AuthorizePath, ServerAuth.TokenPath, ServerAuth.RevokePath);
}

/// <summary>The default OIDC paths of a sign-in service, below its authority.</summary>
public static class ServerAuth
{
    /// <summary>
    /// Each path starts with a slash and goes below the authority. Default uses these with an empty
    /// issuer and no userinfo endpoint.
    /// </summary>
    public const string AuthorizePath = "/oauth2/authorize";
    public const string TokenPath = "/oauth2/token";
    public const string RevokePath = "/oauth2/revoke";
}

/// <summary>Outcome of a login: PKCE tokens plus how to name the user (from the id_token or/and the userinfo endpoint).</summary>
public sealed record SignInTokens(string AccessToken, string? RefreshToken, DateTimeOffset Expires, string? Email, string? Name)
{
    /// <summary>The tokens a token endpoint answered; the user is named by the id token's claims.</summary>
    public SignInTokens(string access, string refresh, string idToken, DateTimeOffset expires)
        : this(access, refresh, expires, Claim(idToken, "email"), Claim(idToken, "name")) { }

    /// <summary>
    /// The claims are the second dot-separated part of the token, base64url-encoded. A token with
    /// fewer than two parts names no user.
    /// </summary>
    private static string? Claim(string idToken, string name)
    {
        var parts = idToken.Split('.');
        if (parts.Length < 2) return null;
        using var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
        // An absent claim gives null. A claim that is present but not a string makes GetString
        // throw.
        return claims.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
    }
}

#endregion
