/*
 * Immutable records describe content type schemas, collected in a string-keyed dictionary beside a
 * definition revision string.
 */
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Core;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

/// <summary>
/// RawSettings and StudioSettings are mutable JsonObject nodes, so the record's immutability does
/// not reach inside them.
/// </summary>
public sealed record ContentTypeSchema(
    string Name,
    string DisplayName,
    string Description,
    string Stereotype,
    ContentTypeFlags Flags,
    TypeCapabilities Capabilities,
    IReadOnlyList<ContentPartSchema> Parts,
    JsonObject RawSettings,
    JsonObject StudioSettings);

public sealed record SchemaResponse(
    string DefinitionRevision,
    IReadOnlyDictionary<string, ContentTypeSchema> Types);
