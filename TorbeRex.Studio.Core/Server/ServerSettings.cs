using System.Text.Json;

namespace TorbeRex.Studio.Core.Server;

/// <summary>Studio's own settings, from <see cref="StudioPaths.SettingsFile"/>: the servers it knows, the first the one it uses.</summary>
public sealed record StudioSettings(List<string>? Server)
{
    /// <summary>The settings as stored; none stored, or no server named: no server known.</summary>
    public static StudioSettings Load() => File.Exists(StudioPaths.SettingsFile)
        ? new(JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(StudioPaths.SettingsFile), JsonSerializerOptions.Web)?.Server ?? [])
        : new([]);
}

/// <summary>The server Studio uses, as its settings name it.</summary>
public sealed record ServerSettings(string Server)
{
    /// <summary>The first known server; <c>null</c> when Studio knows none.</summary>
    public static ServerSettings? Load() => StudioSettings.Load().Server?.FirstOrDefault() is { } server ? new(server) : null;
}

/// <summary>A signed-in session with a server: its address and the access token the sign-in keeps.</summary>
public sealed record ServerSession(string Server, string AccessToken)
{
    /// <summary>The session the token store keeps for the server; <c>null</c> when not signed in or the sign-in has expired.</summary>
    public static ServerSession? Of(ServerSettings settings, out ServerSignIn? signIn)
    {
        // The token store is read afresh on each call.
        signIn = new ServerTokenStore().Get(settings.Server);
        // An expired sign-in gives no session, but it is still handed back through the out
        // parameter. Expires is compared as an instant, so its offset does not matter.
        return signIn is { } kept && kept.Expires > DateTimeOffset.UtcNow ? new(settings.Server, kept.AccessToken) : null;
    }

    /// <summary>
    /// Builds the exception without throwing it; the caller throws.
    /// </summary>
    public static Exception NoSession(ServerSettings settings) =>
        new InvalidOperationException($"Not signed in to {settings.Server} - sign in to it first");
}
