namespace TorbeRex.Studio.Sdk;

/// <summary>
/// One thing a plugin adds to Studio: an entry in the activity bar that opens a panel.
/// </summary>
/// <param name="Id">Stable within the plugin ("procs", "data"). Studio namespaces it as "&lt;plugin id&gt;.&lt;Id&gt;" internally so two plugins can't collide.</param>
/// <param name="Title">Shown next to the activity-bar button and as the panel's heading.</param>
/// <param name="Glyph">Short text drawn on the button ("🔍", "BW"). Tooltip-sized; there is no icon-resource format a plugin could ship another toolkit's icons in.</param>
/// <param name="ToolTip">Longer text for the button, optional.</param>
/// <param name="Create">
/// Builds the view. <b>Must return an Avalonia <c>Control</c></b> - Studio casts the result to one and shows it.
/// Called once, the first time the plugin needs the panel. This is the one place a plugin touches
/// Avalonia's types, and Avalonia is itself a binary contract between Studio and any plugin, which is
/// why it's spelled as <c>object</c> here instead of <c>Control</c>: the SDK must not take a dependency
/// on Avalonia, and a newer Studio still hands a view built for an older one the same methods it had
/// when it was compiled.
/// </param>
/// <param name="NeedsProject">True when the panel only makes sense with a project open - most of them, since a tool runs in a project folder the user chose. Studio says so instead of opening an empty panel.</param>
public sealed record PluginView(
    string Id,
    string Title,
    string Glyph,
    string ToolTip,
    Func<object> Create,
    bool NeedsProject = false);
