using System.Text.Json.Serialization;

namespace TorbeRex.Studio.Core.Server;

/// <summary>A user's sign-in to one server: where the tokens come from,
/// the tokens themselves and who they belong to.</summary>
public sealed record ServerSignIn(
    string Server,
    string Authority,
    string ClientId,
    string TokenEndpoint,
    string RevocationEndpoint,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset Expires,
    string Email,
    string? Name,
    DateTimeOffset SignedInAt)
{
    /// <summary>The account this sign-in is for, on its server.</summary>
    [JsonIgnore]
    public ServerAccount Account => new(Server, Email);
}
