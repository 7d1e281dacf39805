using System.Collections.Generic;

namespace TorbeRex.Studio.Sdk;

/// <summary>
/// The studio's local AI-agent endpoint, for configuring an agent to plug into.
/// </summary>
public sealed record AgentEndpoint(
    /// <summary>The endpoint URL.</summary>
    string Url,
    /// <summary>The endpoint key.</summary>
    string Key,
    /// <summary>Whether the endpoint is listening now.</summary>
    bool Listening,
    /// <summary>The command that registers the endpoint with Claude Code.</summary>
    string ClaudeCommand,
    /// <summary>The same registration as JSON configuration for another agent.</summary>
    string JsonConfig)
{
    /// <summary>
    /// The studio's agent key. Empty for plug-ins from TorbeRex SDK 1.2: a plug-in asks for a key of its own
    /// through IStudioHost.RequestAgentAccessAsync.
    /// </summary>
    [System.Obsolete(
        "Empty from TorbeRex SDK contract 1.2: the studio's agent key is never a plug-in's. Declare agentAccess in plugin.json and call IStudioHost.RequestAgentAccessAsync for a key of the plug-in's own.")]
    public string Key { get; init; } = Key;
}

/// <summary>
/// A plug-in's own access to the studio's AI-agent endpoint, obtained by IStudioHost.RequestAgentAccessAsync
/// (TorbeRex SDK 1.2).
/// </summary>
public sealed record PluginAgentAccess(
    /// <summary>The endpoint URL.</summary>
    string Url,
    /// <summary>This plug-in's endpoint key.</summary>
    string Key,
    /// <summary>The tools granted to this plug-in.</summary>
    System.Collections.Generic.IReadOnlyList<string> Tools,
    /// <summary>A registration another agent reads from a JSON file.</summary>
    string JsonConfig,
    /// <summary>Cancelled when this plug-in's access is revoked.</summary>
    System.Threading.CancellationToken Revoked);

/// <summary>
/// A person's privacy protection (TorbeRex SDK 1.0). <see cref="Mode">Mode</see> is "enforced", "warn" or "off".
/// </summary>
public sealed record PrivacySettings
{
    /// <summary>"enforced", "warn" or "off".</summary>
    public string Mode { get; init; } = "off";
    /// <summary>The local Microsoft Presidio service's endpoint.</summary>
    public string PresidioUrl { get; init; } = "";
    /// <summary>The language Presidio's analyzer is asked under.</summary>
    public string PresidioLanguage { get; init; } = "en";
    /// <summary>Whether a person enforced the protection.</summary>
    public bool Enforced { get; init; }

    /// <summary>Whether a protection is in force at all.</summary>
    public bool On => Mode != "off";
}

/// <summary>
/// The SDK contract this assembly declares, and the history of its versions.
/// </summary>
public static class SdkInfo
{
    /// <summary>The contract this assembly is.</summary>
    public const string Contract = "1.2";

    /// <summary>The metadata key under which the contract version is stated.</summary>
    public const string ContractMetadataKey = "TorbeRex.Studio.Sdk.Contract";

    /// <summary>What a plug-in that declares no contract version is read as compiled against.</summary>
    public const string Unstated = "1.0";

    /// <summary>Every version of the contract, in order: what each added, and the studio release that shipped it.</summary>
    public static IReadOnlyList<SdkContractVersion> History { get; } =
    [
        new(
            Contract: "1.0",
            Studio: "0.3.16",
            Added: "IStudioPlugin and IStudioHost: tabs, agent tools, the open model and OAX, settings and secrets, Microsoft sign-in, privacy.",
            Note: null),
        new(
            Contract: "1.1",
            Studio: "0.3.67",
            Added: "IStudioHost for data plug-ins: ReloadModelAsync, SetSourceCredentialAsync, HasSourceCredentialAsync, RemoveSourceCredentialAsync (each with a body of its own).",
            Note: null),
        new(
            Contract: "1.2",
            Studio: "0.3.73",
            Added: "A plug-in's own access to the agent endpoint: plugin.json's agentAccess, IStudioHost.RequestAgentAccessAsync (with a body of its own) and PluginAgentAccess; AgentEndpoint.Key is empty for plug-ins (the studio's agent key is the person's).",
            Note: null),
    ];
}

/// <summary>One version of the SDK contract: what it adds, and the studio release that shipped it.</summary>
public sealed record SdkContractVersion(
    /// <summary>The contract's version, as <see cref="SdkInfo.Contract">SdkInfo.Contract</see> carries it.</summary>
    string Contract,
    /// <summary>The studio release that shipped the version.</summary>
    string Studio,
    /// <summary>What the version added.</summary>
    string Added,
    /// <summary>A detail worth stating, or null.</summary>
    string Note);

/// <summary>
/// Plug-in storage (TorbeRex SDK 1.0): its own settings and secrets.
/// </summary>
public interface IPluginStorage
{
    /// <summary>Reads the plug-in's own setting under the name.</summary>
    T Load<T>(string name) where T : new();
    /// <summary>Writes the plug-in's own setting under the name.</summary>
    void Save<T>(string name, T value);
    /// <summary>Reads a secret under the key.</summary>
    string Secret(string key);
    /// <summary>Stores a secret under the key.</summary>
    void SetSecret(string key, string value);
}
