namespace ZenriTra.OrchardCore.ContentStudio.Core.Extensions;

/// <summary>A custom element that edits one kind of field in Content Studio.</summary>
/// <param name="Id">The editor id, unique within its extension.</param>
/// <param name="FieldType">The Orchard field type it edits, e.g. TextField.</param>
/// <param name="Editor">The field's editor setting it applies to; empty applies to every editor of that field type.</param>
/// <param name="ElementName">The lowercase custom element name.</param>
/// <param name="Priority">Wins over lower priorities when several editors match.</param>
/// <param name="ValueKeys">The keys of the field's value the editor writes.</param>
public sealed record ContentStudioFieldEditorDescriptor(
    string Id,
    string FieldType,
    string? Editor,
    string ElementName,
    int Priority,
    IReadOnlyList<string> ValueKeys);
