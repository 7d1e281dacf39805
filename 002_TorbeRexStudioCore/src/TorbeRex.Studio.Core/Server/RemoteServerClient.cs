namespace TorbeRex.Studio.Core.Server;

#region OIDC endpoints

/// <summary>OIDC endpoints for an issuer.</summary>
public sealed record OidcEndpoints(string Issuer, string Authorize, string Token, string? UserInfo, string? Revocation);

/// <summary>Outcome of a login: PKCE tokens plus how to name the user (from the id_token or/and the userinfo endpoint).</summary>
public sealed record SignInTokens(string AccessToken, string? RefreshToken, DateTimeOffset Expires, string? Email, string? Name);

#endregion
