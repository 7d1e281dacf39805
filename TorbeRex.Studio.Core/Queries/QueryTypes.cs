/*
 * Describes connection source kinds, their input fields, and navigator entries that each carry SQL
 * and step arguments.
 */
using System;

namespace TorbeRex.Studio.Core.Queries;

public sealed record SourceField(
    string Key,
    string Label,
    FieldKind Kind,
    string? Filter = null,
    string[]? Choices = null,
    string? Default = null,
    bool Optional = false,
    string? Hint = null,
    Func<string[]>? ChoicesFrom = null)
{
    /// <summary>Dynamic choices are materialized lazily and cached here.</summary>
    string[]? current;
    /// <summary>
    /// When ChoicesFrom is set it overrides Choices; it is called on the first read, and its result
    /// is reused after that.
    /// </summary>
    public string[]? CurrentChoices => ChoicesFrom is null ? Choices
        : current ??= ChoicesFrom();
}

public sealed record SourceKind(
    string Id, string Title, string Category, string Badge, string Description,
    SourceField[] Fields, bool Available, string? Unavailable);

public sealed record NavigatorItem(string Name, string Detail, string Sql, System.Text.Json.Nodes.JsonObject Args);
