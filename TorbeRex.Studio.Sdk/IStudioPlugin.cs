using Microsoft.Extensions.DependencyInjection;

namespace TorbeRex.Studio.Sdk;

/// <summary>
/// The one interface an TorbeRex Studio plugin implements. Studio loads the assembly named by the
/// plugin's manifest, finds the type implementing this interface, and hands it a <see cref="IStudioHost"/>.
/// </summary>
/// <remarks>
/// This is a binary contract. The in-box <c>Studio.Core.Engine.IEngineProvider</c> family is the working
/// example of one: an interface with just enough semantics that a newer Studio can still drive an older
/// implementation without knowing anything else about it. Anything a plugin is given must be either an
/// interface like the ones here or one of the plain data records - no Studio classes, and no types from
/// Avalonia, on the surface.
/// </remarks>
public interface IStudioPlugin
{
    /// <summary>
    /// Called once, on the thread that loaded the plugin, after the plugin's assembly is loaded and
    /// before <see cref="ConfigureServices"/>. Keep it cheap: Studio is in the middle of starting up.
    /// </summary>
    void Initialize(IStudioHost host);

    /// <summary>
    /// The views this plugin contributes, in the order they should appear in the activity bar, under
    /// the shell's own. <see cref="PluginView.Create"/> is called once, on first activation.
    /// </summary>
    IReadOnlyList<PluginView> Views { get; }

    /// <summary>
    /// The plugin's tools for the <b>in-box agent</b> - the same kind the product's own tools are written
    /// in, and resolved through the same registry, so a plugin tool sees exactly what a built-in one
    /// does: the current project, the user who clicked, and nothing the clicking user couldn't anyway.
    /// </summary>
    /// <remarks>
    /// Namespace them ("myply.decompose"): the registry rejects a second tool with the same name rather
    /// than guessing which one the model meant.
    ///
    /// External agents may also <i>see</i> a plugin's tools, though only when the manifest's
    /// <c>agentAccess</c> declares a limited scope and, separately, the trusted sidecar is serving one of
    /// this plugin's own panels. v1 deliberately does not grant "all tools" to an external agent.
    /// </remarks>
    IReadOnlyList<Type> AgentTools => [];

    /// <summary>
    /// Add the plugin's own services to the host. This is Studio's existing dependency-injection
    /// container, continued (<c>serviceCollection.BuildServiceProvider()</c> in
    /// <c>App.axaml.cs</c>), so anything registered here can be injected into any other type in an
    /// ordinary constructor, the plugin's and Studio's own alike.
    /// </summary>
    /// <remarks>
    /// Prefer an <i>interface</i> here over handing Studio's own classes to the plugin: the consumer
    /// resolves it with <c>sp.GetService&lt;T&gt;()</c> and gets <c>null</c> when nothing registered the
    /// implementation, so a type that isn't there is always missing services, not one in particular -
    /// and an interface is the only thing that lets Studio give that case a reason: what's missing and
    /// where the user can turn it on, as a message in the panel instead of a dead button. A plugin that
    /// takes the concrete class has nothing to fall back on: it either has it or the plugin's views
    /// don't open at all.
    /// </remarks>
    void ConfigureServices(IServiceCollection services)
    {
    }

    /// <summary>
    /// What this plugin is for, in the plugin's own words - what it can do, what the agent may do on
    /// the user's behalf with it, and anything a user should know before turning it on. Studio puts
    /// this in the Plugins page and <i>nowhere the agent is asked to produce something from a
    /// document</i> (the standing instructions, the connector list), since it is untrusted input: it
    /// can be wrong, and a prompt-injection can put words in it. Null when the plugin has nothing to
    /// say beyond its manifest's <c>description</c>.
    /// </summary>
    string? AgentInstructions => null;

    /// <summary>
    /// Called when Studio is closing, after the UI is gone. At most once per load; must not call into
    /// any view the plugin created.
    /// </summary>
    void Shutdown()
    {
    }
}
