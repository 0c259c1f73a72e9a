/*
 * Immutable records describe a content part schema listing its field schemas; a field may carry an
 * editor adapter, and parts and fields both keep raw JSON settings.
 */
using System.Text.Json.Nodes;

#nullable enable

namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

/// <summary>
/// Record equality compares the lists and RawSettings by reference, so equal content held in
/// separate instances is not equal.
/// </summary>
public sealed record ContentPartSchema(
    string Name,
    string DefinitionName,
    string DisplayName,
    string Description,
    string Position,
    string Editor,
    string DisplayMode,
    string Kind,
    IReadOnlyList<ContentFieldSchema> Fields,
    IReadOnlyList<string> AllowedContentTypes,
    IReadOnlyList<string> AllowedStereotypes,
    JsonObject RawSettings);

public sealed record ContentFieldSchema(
    string Name,
    string FieldType,
    string DisplayName,
    string Description,
    string Position,
    string Editor,
    string DisplayMode,
    IReadOnlyList<string> ValueKeys,
    ContentFieldEditorAdapter? Adapter,
    JsonObject RawSettings);

public sealed record ContentFieldEditorAdapter(
    string ExtensionId,
    string EditorId,
    string ElementName);
