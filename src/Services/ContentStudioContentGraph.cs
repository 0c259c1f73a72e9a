/*
 * Finds the child collections a content item holds by walking its type definition's parts in order
 * and matching each part's JSON against bag, taxonomy and menu-items-list parts. Each match
 * becomes a descriptor naming the part, the JSON property that holds the children, and the allowed
 * content types and stereotypes. After the loop, two fallbacks run: a menu-items list on menu
 * content when no part by that name produced one, and a root "Terms" array on types that have a
 * term part. Results are yielded lazily, so nothing is read until the caller enumerates.
 */
using System.Text.Json.Nodes;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed class ContentStudioContentGraph : IContentStudioContentGraph
{
    internal const string MenuItemStereotype = "MenuItem";
    private const string BagPartName = "BagPart";
    private const string MenuItemsListPartName = "MenuItemsListPart";
    private const string TaxonomyPartName = "TaxonomyPart";

    public IEnumerable<ContentStudioContainedCollection> GetContainedCollections(
        JsonObject content,
        ContentTypeDefinition definition)
    {
        // Holds the names of parts that produced a collection, so the menu fallback below cannot
        // return the same list twice.
        var processedParts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var typePart in definition.Parts)
        {
            // The part's name is the key in the item's JSON; parts that are absent or not stored
            // as objects are skipped.
            if (content[typePart.Name] is not JsonObject part)
            {
                continue;
            }

            var collection = CreateCollection(typePart, part);
            if (collection is null)
            {
                continue;
            }

            processedParts.Add(typePart.Name);
            yield return collection;
        }

        // Reached only when no part named MenuItemsListPart produced a collection but the JSON
        // still holds one and the type counts as menu content.
        if (!processedParts.Contains(MenuItemsListPartName) &&
            ContentStudioContentTypeClassification.IsMenuContent(definition) &&
            content[MenuItemsListPartName] is JsonObject menuItemsListPart)
        {
            yield return new ContentStudioContainedCollection(
                MenuItemsListPartName,
                menuItemsListPart,
                "MenuItems",
                [],
                [MenuItemStereotype],
                IsMenu: true);
            // Ending here means a menu item never also yields the Terms fallback.
            yield break;
        }

        // Terms stored on the item's root get an empty part name, the whole content object as
        // their container, and the item's own type as the only allowed type.
        if (ContentStudioContentTypeClassification.HasTermPart(definition) &&
            content["Terms"] is JsonArray)
        {
            yield return new ContentStudioContainedCollection(
                string.Empty,
                content,
                "Terms",
                [definition.Name],
                [],
                IsMenu: false);
        }
    }

    /// <summary>
    /// Matches on the part definition's name, not the part's name on the type, and returns null for
    /// every other kind of part.
    /// </summary>
    private static ContentStudioContainedCollection? CreateCollection(
        ContentTypePartDefinition typePart,
        JsonObject part)
    {
        if (string.Equals(typePart.PartDefinition.Name, BagPartName, StringComparison.Ordinal))
        {
            // Settings may be missing; ReadStrings then yields empty type and stereotype lists.
            var settings = typePart.Settings["BagPartSettings"] as JsonObject;
            return new ContentStudioContainedCollection(
                typePart.Name,
                part,
                "ContentItems",
                ReadStrings(settings?["ContainedContentTypes"]),
                ReadStrings(settings?["ContainedStereotypes"]),
                IsMenu: false);
        }

        if (string.Equals(typePart.PartDefinition.Name, TaxonomyPartName, StringComparison.Ordinal))
        {
            // The term type comes from the item's own part JSON, not from type settings; a blank
            // value allows no types.
            var termContentType = part["TermContentType"]?.ToString();
            return new ContentStudioContainedCollection(
                typePart.Name,
                part,
                "Terms",
                string.IsNullOrWhiteSpace(termContentType) ? [] : [termContentType],
                [],
                IsMenu: false);
        }

        if (string.Equals(typePart.PartDefinition.Name, MenuItemsListPartName, StringComparison.Ordinal))
        {
            return new ContentStudioContainedCollection(
                typePart.Name,
                part,
                "MenuItems",
                [],
                [MenuItemStereotype],
                IsMenu: true);
        }

        return null;
    }

    /// <summary>
    /// Non-array or null input gives an empty array; for ["Blog", null, " ", "Page"] the result is
    /// ["Blog", "Page"], and Cast only narrows the type once nulls are gone.
    /// </summary>
    private static string[] ReadStrings(JsonNode? node) =>
        node is not JsonArray array
            ? []
            : array
                .Select(value => value?.ToString())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .ToArray();
}
