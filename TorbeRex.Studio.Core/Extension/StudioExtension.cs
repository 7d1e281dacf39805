using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Lakes;
using TorbeRex.Studio.Core.Projects;

namespace TorbeRex.Studio.Core.Extension;

/// <summary>The weave of a project's DataMashup, version 1.</summary>
public sealed class DataMashupV1;

/// <summary>The weave of Studio's extension note, version 1.</summary>
public sealed class StudioExtensionV1;

/// <summary>Studio's extension note, <c>.torberex/extension.json</c>: the queries the AI added to the whole mashup.</summary>
public static class StudioExtension
{
    /// <summary>The project's extension note; null when it has none.</summary>
    public static JsonObject? Read(string projectFolder) =>
        Path.Join(projectFolder, TorbeRexProject.FileName, "extension.json") is var f && File.Exists(f) ? JsonFiles.ReadJson(f) : null;

    /// <summary>Whether the note holds any query.</summary>
    public static bool HasContent(JsonObject? note) => note?["queries"] is JsonObject q && q.Count > 0;
}
