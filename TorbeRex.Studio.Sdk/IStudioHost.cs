using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Core.Privacy;

namespace TorbeRex.Studio.Sdk;

/// <summary>
/// Everything Studio gives a plugin, and nothing else.
/// </summary>
/// <remarks>
/// A plugin does <b>not</b> get a path into Studio's process beyond this object: no <c>MainWindow</c>
/// reference, no engine, no file system it didn't create. <see cref="MainWindow"/> is here for
/// WinRT-style owner windows (Microsoft sign-in) and is declared <c>object</c> on purpose - cast it,
/// check for null, and expect it to disappear the day Studio looks different.
/// </remarks>
public interface IStudioHost
{
    /// <summary>Studio's version, for a plugin that needs to know what it's warm on.</summary>
    string StudioVersion { get; }

    /// <summary>Runs <paramref name="action"/> on Studio's UI thread. Returns immediately if a plugin calls it <i>from</i> that thread already is not needed - this always marshals.</summary>
    Task InvokeAsync(Action action);

    /// <summary>Like <see cref="InvokeAsync(Action)"/>, with a result.</summary>
    Task<T> InvokeAsync<T>(Func<T> func);

    /// <summary>Fire and forget, no completion. Use for repainting, progress ticks and log lines a plugin produces off the UI thread.</summary>
    void Post(Action action);

    /// <summary>Studio's main window, as <c>object</c>. Only for owner-window interop a toolkit-owned window can't do itself.</summary>
    object? MainWindow { get; }

    /// <summary>
    /// Check this before DaxAsync or SetSourceCredentialAsync, which throw when no project is open.
    /// It can change at any time the user opens or closes a project, so read it again in each
    /// handler or after ProjectChanged rather than caching it. A view declared with NeedsProject
    /// lets Studio deal with the no-project case itself instead of the plugin drawing an empty
    /// panel.
    /// </summary>
    bool HasProject { get; }
    /// <summary>
    /// Declared nullable, so any label a plugin builds from it must handle null. Like the other
    /// project members it describes only the currently open project and can differ after
    /// ProjectChanged fires.
    /// </summary>
    string? ProjectName { get; }
    /// <summary>
    /// Declared nullable, so test it for null on its own rather than relying on HasProject alone.
    /// Anything a plugin opens inside this folder belongs to the current project only: close and
    /// reopen it from ProjectChanged, not on a timer of the plugin's own. The plugin's own tokens
    /// and cache belong in Storage(pluginId) instead, whose per-plugin folder goes away with the
    /// plugin on uninstall.
    /// </summary>
    string? ProjectFolder { get; }

    /// <summary>
    /// Fires when the open project changes. A plugin holds onto connections to the project's folder, so
    /// it should close and reopen them here rather than on some timer of its own.
    /// </summary>
    event EventHandler? ProjectChanged;

    /// <summary>
    /// The open workspace's importable tables - the unfiltered model the right-click "Import as
    /// table" menu and the agent import both read, so a plugin places tables into the same place
    /// they'd land. Read <b>on the UI thread</b>, from a tool or an event handler, and re-read in
    /// each one rather than held: the list is replaced whole on every model reload, and an Excel
    /// entry on another thread while Powerpivot is reloading would race it.
    /// </summary>
    IReadOnlyList<TableInfo> Tables { get; }

    /// <summary>
    /// Evaluates one <see cref="TorbeRex.Studio.Core.Engine.IEngineProvider"/> DAX query against the open project's
    /// Powerpivot model and returns its rows. The plugin must NOT reach for the engine DLL's folder
    /// beside Studio's own files - that is the trick the earlier SAP plug-in shipped with, and it's
    /// exactly why a plugin cannot bring its own copy of the engine: whatever provider a plugin would
    /// name would be loaded from that guessed folder instead of from this host's own
    /// <c>bin/Studio.Core.Engine.dll</c>. Throws if no project is open or the query itself fails;
    /// either way the message is meant to be shown to the user as-is.
    /// </summary>
    Task<QueryResult> DaxAsync(string dax, CancellationToken ct = default);

    /// <summary>Puts <paramref name="dax"/> in the DAX view so the user evaluates it there, with the result and its timing. Nothing runs until they press run: this is how a plugin shows a query instead of only handing over its answer.</summary>
    void ShowDax(string dax);

    /// <summary>
    /// Opens one of Studio's own views by its activity id ("workspace", "files", "dax"). Unlike
    /// <see cref="ShowDax"/> this is the general route: the activity bar treats a plugin's views exactly
    /// like its own, so a plugin that produced something the user should see receives it there.
    /// </summary>
    void ShowView(string view);

    /// <summary>
    /// Per-plugin local storage. Separate folders, so a plugin can't trample another's tokens or
    /// data, there's nothing like an environment variable left to another plugin, and uninstalling a
    /// plugin is a single folder removal that takes its tokens and cache with it. The object holds
    /// the plugin's own table, but only through the folder (see <see cref="IPluginStorage.Folder"/>):
    /// handing the raw connection over would be a direct line from Studio's data into a DLL the user
    /// can load without their knowing.
    /// </summary>
    IPluginStorage Storage(string pluginId);

    /// <summary>
    /// Acquires the user's Microsoft work/school sign-in for the given delegated scopes, Entra
    /// protocol v2.0. MSAL.NET is not on the SDK's surface (or Studio's published one), for the same
    /// reason Avalonia isn't: a plugin that referenced it would need one exact version of it.
    /// </summary>
    Task<string> MicrosoftTokenAsync(string[] scopes, bool interactive, string? clientId = null,
        string authority = "organizations", string? loginHint = null, CancellationToken ct = default);

    /// <summary>What text leaves the machine, and where the reversible mapping lives - owned by Studio, so every plugin agrees.</summary>
    PrivacySettings Privacy { get; }

    /// <summary>A pseudonymizer for one agent exchange, seeded with everything currently open, recognizing the configured Presidio service when one is saved.</summary>
    Pseudonymizer NewPseudonymizer();

    /// <summary>Saves the privacy configuration back to Studio's settings file, so it survives restart. Returns false when a recognizer refuses the new configuration: Studio keeps the old one.</summary>
    bool SetPrivacy(string mode, string presidioUrl, string language = "en");

    /// <summary>The verified /v1 chat endpoint the open window is configured for, or null when there isn't one (no API key saved). A plugin build with its own model backend must not call a model directly - that would be an outbound channel outside the document path: two pseudonymizers, two credential stores, an endpoint the user may never have approved; none of which the rest of the privacy boundary assumes. In-box agent only.</summary>
    AgentEndpoint? Agent { get; }

    /// <summary>Adds a line to the agent's console with its monospace card. Thread-safe.</summary>
    void Log(string title, string detail = "", bool error = false, bool byAgent = false);

    /// <summary>Sets progress text on the status bar. Call from any thread.</summary>
    void SetStatus(string text);

    /// <summary>Opens one of this plugin's own views by its <see cref="PluginView.Id"/> - creating it the first time, exactly as a click on its activity-bar button would. A plugin's activity bar grows as its sources join in, and a later one activates the first tool's panel, not the one it just required; this is how it lands where its user actually is.</summary>
    void ShowPluginView(string pluginId, string viewId);

    // ---- Rendezvous with the host's own surface -----------------------------------------------------
    // Default implementations: these landed after 0.1, and a binary contract is built by adding members
    // that someone written against the old one still loads - so anything Studio doesn't offer throws
    // instead of the plugin failing to load at all. A plugin tests these themselves rather than
    // assuming the 0.1.0 minimum it declares, because it can never get more than that.

    /// <summary>
    /// Loads the project's Excel tables and queries <b>into the Powerpivot data model</b> (xVelocity) -
    /// the engine a semantic tabular model is, and plugin DAX queries and calculated columns evaluate
    /// against - and updates the tree, the way Add tables from Excel does (link or copy per
    /// <c>links.json</c>, the workbook's cached result or evaluated from its M). The list
    /// <see cref="Tables"/> is the unfiltered set a right-click "Import as table" offers and the
    /// agent's import path places tables through, so a reload is what puts a plugin's table into both
    /// of those places: without one it is shown in the tree and absent everywhere else. Read the
    /// result back with <see cref="Tables"/> once it returns.
    /// </summary>
    Task ReloadModelAsync(bool refresh = false, CancellationToken ct = default)
        => throw new NotSupportedException(
            "This TorbeRex Studio cannot load a plug-in's tables: it needs TorbeRex Studio 0.3.67 or later.");

    /// <summary>
    /// Stores a source's sign-in in the project, under the same reference a Power Query source for
    /// that address names - so one page of credentials serves both the plugin and the Excel import
    /// over the address, and entering it ends the "requires sign-in" wall. <paramref name="auth"/> is
    /// "basic" (name + password), "bearer" (a token, which is all any of TorbeRex's own connectors
    /// accept) or "none"; <paramref name="user"/> and <paramref name="secret"/> are ignored where the
    /// scheme doesn't take them. Throws when no project is open. Encrypted on disk and never in any
    /// file - the user's materials and <c>links.json</c> stay ignorable, which is what will keep them
    /// out of the git connector.
    /// </summary>
    Task SetSourceCredentialAsync(string address, string auth, string? user, string? secret,
        CancellationToken ct = default)
        => throw new NotSupportedException(
            "This TorbeRex Studio cannot keep a plug-in's sign-in: it needs TorbeRex Studio 0.3.67 or later.");

    /// <summary>Whether the open project already has a sign-in for <paramref name="address"/> - what a panel checks to decide between "needs authorization" and a load, without ever reading the secret back.</summary>
    Task<bool> HasSourceCredentialAsync(string address, CancellationToken ct = default)
        => Task.FromResult(false);

    /// <summary>Removes a source's sign-in from the project, leaving the other credentials (and the tech user's) alone. A no-op when there is none, so a plugin can offer "sign out".</summary>
    Task RemoveSourceCredentialAsync(string address, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Opens the host's own "another program wants to act on its behalf" approval dialog and returns
    /// the session it granted, or null when it wasn't granted (or there wasn't a project to grant one
    /// for).
    /// </summary>
    /// <remarks>
    /// This is the native <b>client-application session system</b> an external MCP client uses
    /// (<c>tools/call</c> with <c>_meta["modelcontextprotocol/session"]</c> carrying a
    /// <c>clientApplication</c> id + token), generalized to a guest: the plugin mints an id and a token
    /// locally, the host shows its own consent dialog, and - if <c>ask</c> (the dialog's default
    /// "sign in as" state) and the granting dialog reports True - the host only now reads the same
    /// trust-store objects the CLI's <c>-clientSession</c> flow reads and enforces the exact same
    /// bind-time checks (token match, live in-range grant, usable service-user credential,
    /// grant-still-valid). <paramref name="ask"/> true is how a validated <i>session file</i> from this
    /// host's own trust store ("permissions"
    /// tab, the CLI's <c>create-client-session</c> command) is asked to <b>demonstrate possession</b>,
    /// so the agent a plugin then hands the session to acts as that user and is held to the same
    /// sign-in/consent/credentials/authorization checks an external caller's agent is - and
    /// <paramref name="ask"/> false is the plain, no-sign-in, consent-only path ("the agent may act with
    /// my own rights on my behalf, as far as it may under my consent") - the default. The host binds
    /// only while the caller's dialog-box is open, deregisters the session (and its model persona) the
    /// instant it closes, and surfaces the same one access-trace line a CLI bind would, tagged
    /// tool=plugin (never by-agent) - so a connector can be written against the host API alone, with no
    /// private knowledge of either Studio or its CLI. The host may refuse (no pro license, no grant for
    /// this project, an expired grant, no usable client session on file) and says so rather than
    /// pretending.
    /// </remarks>
    Task<PluginAgentAccess?> RequestAgentAccessAsync(bool ask = true, CancellationToken ct = default)
        => Task.FromResult<PluginAgentAccess?>(null);
}
