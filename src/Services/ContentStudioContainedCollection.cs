/*
 * Wraps one part's JSON item array and decides which content type definitions may be added to it.
 */
using System.Text.Json.Nodes;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed record ContentStudioContainedCollection(
    string PartName,
    JsonObject Part,
    string ValueKey,
    IReadOnlyCollection<string> ContentTypes,
    IReadOnlyCollection<string> Stereotypes,
    bool IsMenu)
{
    /// <summary>
    /// Null when the key is missing or its value is not a JSON array.
    /// </summary>
    public JsonArray Items => Part[ValueKey] as JsonArray;

    /// <summary>
    /// Menus accept only the MenuItem stereotype; otherwise a non-empty stereotype list is matched
    /// case-insensitively, and only an empty one falls back to case-sensitive type names.
    /// </summary>
    public bool Allows(ContentTypeDefinition definition)
        => IsMenu
            ? string.Equals(definition.GetStereotype(), "MenuItem", StringComparison.OrdinalIgnoreCase)
            : Stereotypes.Count > 0
                ? Stereotypes.Contains(definition.GetStereotype(), StringComparer.OrdinalIgnoreCase)
                : ContentTypes.Contains(definition.Name, StringComparer.Ordinal);
}
