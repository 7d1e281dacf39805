using System.Text.Json.Serialization;

namespace TorbeRex.Studio.Sdk;

/// <summary>
/// What a plugin's manifest.json says about it. Read from the installed folder; Studio shows this
/// before the user enables the plugin and every time it's loaded, and never trusts the plugin
/// itself about what it is.
/// </summary>
public sealed record PluginManifest
{
    /// <summary>Globally unique, reverse-DNS style ("acme.sapbw"). Names the plugin's data folder.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>Display name ("SAP BW connector").</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    /// <summary>Semantic version of the plugin.</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "0.0.0";

    /// <summary>Who wrote it. Shown in the Plugins settings page and in the consent dialog.</summary>
    [JsonPropertyName("publisher")]
    public string Publisher { get; init; } = "";

    /// <summary>One line, plain language.</summary>
    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    /// <summary>The .NET assembly to load, relative to the plugin folder.</summary>
    [JsonPropertyName("assembly")]
    public string Assembly { get; init; } = "";

    /// <summary>Full name of the type that implements <see cref="IStudioPlugin"/> (Assembly.GetType).</summary>
    [JsonPropertyName("entry")]
    public string Entry { get; init; } = "";

    /// <summary>Oldest Studio version it will run on. Studio refuses to load it on anything older.</summary>
    [JsonPropertyName("minStudio")]
    public string MinStudio { get; init; } = "";

    /// <summary>The plugin SDK version the plugin was built against. A plugin built against a different major than the host is refused, not guessed at.</summary>
    [JsonPropertyName("sdk")]
    public string? Sdk { get; init; }

    /// <summary>One glyph or short mark for the plugin's entries in the UI.</summary>
    [JsonPropertyName("glyph")]
    public string Glyph { get; init; } = "";

    /// <summary>Which TorbeRex product, if any, the plugin needs a license for. Null: nothing to license.</summary>
    [JsonPropertyName("license")]
    public PluginLicense? License { get; init; }

    /// <summary>What the agent running the plugin's tools is allowed to see. Null: nothing at all.</summary>
    [JsonPropertyName("agentAccess")]
    public PluginAgentAccessRequest? AgentAccess { get; init; }
}

/// <summary>The pro-license product a plugin is gated on.</summary>
public sealed record PluginLicense
{
    /// <summary>The product name, as the license issuer knows it.</summary>
    [JsonPropertyName("product")]
    public string Product { get; init; } = "";

    /// <summary>Required ones mean the plugin is refused without a key. Optional ones still show the price.</summary>
    [JsonPropertyName("required")]
    public bool Required { get; init; }
}

/// <summary>What a plugin tool needs the agent to be able to see.</summary>
public sealed record PluginAgentAccessRequest
{
    /// <summary>Why, in one line, because it's shown in the Plugins settings page next to the toggle.</summary>
    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";

    /// <summary>
    /// Which of the plugin's tools the agent may resolve at all. The vocabulary is the plugin tools' own
    /// RegionTag/RISK values; "*" means all of them and is what a plugin mostly wants, since the granted
    /// session is further narrowed by project consent and the on-screen user's authority.
    /// </summary>
    [JsonPropertyName("tools")]
    public IReadOnlyList<string> Tools { get; init; } = [];
}
