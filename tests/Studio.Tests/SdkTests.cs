/*
 * Checks the plugin SDK contract: how a manifest maps from JSON, and what default interface
 * members answer when a host or plugin implements only the first contract. OneZeroHost implements
 * only the 1.0 members, and Plugin only Initialize and Views. Every later member in the second
 * test therefore runs its default body.
 */
using System.Text.Json;
using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Core.Privacy;
using TorbeRex.Studio.Sdk;

namespace Studio.Tests;

public class SdkTests
{
    [Fact]
    public void ManifestReadsLicenseAndAgentAccess()
    {
        // The camelCase JSON keys map onto the manifest, including the nested license and
        // agentAccess objects.
        var manifest = JsonSerializer.Deserialize<PluginManifest>("""
            {"id":"acme.sapbw","name":"SAP BW","version":"1.2.0","entry":"Acme.Plugin","sdk":"1.2",
             "license":{"product":"sapbw","required":true},
             "agentAccess":{"reason":"reads BW queries","tools":["*"]}}
            """)!;
        Assert.Equal(("acme.sapbw", "1.2.0", "Acme.Plugin"), (manifest.Id, manifest.Version, manifest.Entry));
        // License is compared by value, so a fresh PluginLicense with the same product and flag
        // counts as equal.
        Assert.Equal(new PluginLicense { Product = "sapbw", Required = true }, manifest.License);
        Assert.Equal(["*"], manifest.AgentAccess!.Tools);
        // A manifest without a license leaves License null rather than giving an empty license.
        Assert.Null(JsonSerializer.Deserialize<PluginManifest>("""{"id":"x"}""")!.License);
    }

    [Fact]
    public async Task AnOlderHostAnswersTheNewerMembersWithTheirDefaults()
    {
        // The variables are typed as the interfaces because C# reaches default interface members
        // only through the interface type.
        IStudioHost host = new OneZeroHost();
        IStudioPlugin plugin = new Plugin();
        // Reloading has no usable default, so it throws NotSupportedException, and its message
        // must contain the asserted version text.
        var error = await Assert.ThrowsAsync<NotSupportedException>(() => host.ReloadModelAsync());
        Assert.Contains("0.3.67", error.Message);
        // Setting a credential also throws. The read and removal members have harmless answers
        // instead: false, a completed task, and null.
        await Assert.ThrowsAsync<NotSupportedException>(() => host.SetSourceCredentialAsync("https://a", "basic", "u", "p"));
        Assert.False(await host.HasSourceCredentialAsync("https://a"));
        await host.RemoveSourceCredentialAsync("https://a");
        Assert.Null(await host.RequestAgentAccessAsync());
        // A plugin that doesn't declare agent tools or instructions gets an empty list and null.
        Assert.Empty(plugin.AgentTools);
        Assert.Null(plugin.AgentInstructions);
        // The default privacy settings are off. On depends on Mode, since a copy with Mode "warn"
        // reports On.
        Assert.False(host.Privacy.On);
        Assert.True((host.Privacy with { Mode = "warn" }).On);
        // The newest entry in History must always name the current contract.
        Assert.Equal(SdkInfo.Contract, SdkInfo.History[^1].Contract);
    }

    sealed class Plugin : IStudioPlugin
    {
        public void Initialize(IStudioHost host) { }
        /// <summary>
        /// Views is one of the two members this plugin must supply; its single view builds a plain
        /// object.
        /// </summary>
        public IReadOnlyList<PluginView> Views => [new("data", "Data", "D", "", () => new object())];
    }

    /// <summary>A host written against contract 1.0: it implements none of the later members.</summary>
    sealed class OneZeroHost : IStudioHost
    {
        public string StudioVersion => "0.3.16";
        /// <summary>
        /// Runs the action at once on the calling thread and hands back a completed task.
        /// </summary>
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
        public Task<T> InvokeAsync<T>(Func<T> func) => Task.FromResult(func());
        public void Post(Action action) => action();
        public object? MainWindow => null;
        public bool HasProject => false;
        public string? ProjectName => null;
        public string? ProjectFolder => null;
        /// <summary>
        /// The event accessors do nothing, so handlers are dropped and the event is never raised.
        /// </summary>
        public event EventHandler? ProjectChanged { add { } remove { } }
        public IReadOnlyList<TableInfo> Tables => [];
        /// <summary>
        /// Fails as an empty host would, in line with HasProject being false.
        /// </summary>
        public Task<QueryResult> DaxAsync(string dax, CancellationToken ct = default) => throw new InvalidOperationException("No project is open.");
        public void ShowDax(string dax) { }
        public void ShowView(string view) { }
        public IPluginStorage Storage(string pluginId) => throw new InvalidOperationException();
        public Task<string> MicrosoftTokenAsync(string[] scopes, bool interactive, string? clientId = null,
            string authority = "organizations", string? loginHint = null, CancellationToken ct = default) => throw new InvalidOperationException();
        /// <summary>
        /// A fresh PrivacySettings, so the test sees the defaults.
        /// </summary>
        public PrivacySettings Privacy { get; } = new();
        public Pseudonymizer NewPseudonymizer() => new();
        public bool SetPrivacy(string mode, string presidioUrl, string language = "en") => false;
        public AgentEndpoint? Agent => null;
        public void Log(string title, string detail = "", bool error = false, bool byAgent = false) { }
        public void SetStatus(string text) { }
        public void ShowPluginView(string pluginId, string viewId) { }
    }
}
