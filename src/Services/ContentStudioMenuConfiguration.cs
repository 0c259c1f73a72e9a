/*
 * Reads a menu's Content Studio settings from its editor model, and checks a menu content item's
 * items against those settings before saving. Parse always yields a JSON object with version and
 * maxDepth set, and falls back to defaults for absent or unreadable input. ValidateAsync first
 * forces content permission checks on every content menu link. It then walks the nested items for
 * depth, labels, allowed item types, link URLs and a single content target, and stops at the first
 * failure. Only if that pass succeeds does it load the linked items to check that they exist and
 * have an allowed content type.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal static class ContentStudioMenuConfiguration
{
    public const int DefaultMaxDepth = 1;

    public static JsonObject Parse(ContentItem contentItem)
    {
        // An item without the menu part is handled as if it had the default model, so it ends with
        // version 1 and maxDepth 1.
        var rawModel = contentItem.TryGet<ContentStudioMenuPart>(out var part)
            ? part!.EditorModel
            : """
              {
                "version": 1,
                "maxDepth": 1
              }
              """;

        if (!string.IsNullOrWhiteSpace(rawModel))
        {
            try
            {
                // A model that fails to parse, or parses to an array or scalar, falls through to
                // the default object below. Version and maxDepth are filled only when missing or
                // JSON null, and other keys are kept.
                if (JsonNode.Parse(rawModel) is JsonObject parsed)
                {
                    parsed["version"] ??= 1;
                    parsed["maxDepth"] ??= DefaultMaxDepth;
                    return parsed;
                }
            }
            catch (JsonException)
            {
            }
        }

        return new JsonObject
        {
            ["version"] = 1,
            ["maxDepth"] = DefaultMaxDepth
        };
    }

    public static async Task<MenuValidationResult> ValidateAsync(
        ContentItem contentItem,
        JsonObject settings,
        global::OrchardCore.ContentManagement.IContentManager contentManager)
    {
        // The configured depth is clamped to 1..10, so 0 becomes 1 and 25 becomes 10. A missing
        // value, or one that can't be read as an int, falls back to 1.
        var maximumDepth = settings["maxDepth"] is JsonValue maxDepth && maxDepth.TryGetValue<int>(out var configuredDepth)
            ? Math.Clamp(configuredDepth, 1, 10)
            : DefaultMaxDepth;
        var allowedTypes = GetStringSet(settings, "allowedItemTypes");
        var menuItems = ((JsonObject)contentItem.Content)["MenuItemsListPart"]?["MenuItems"] as JsonArray;
        // This writes into the content item's own JSON before any validation, so the item is
        // changed even when validation then fails.
        RequirePublishedContentTargets(menuItems);
        var structural = ValidateItems(menuItems, 1, maximumDepth, allowedTypes);
        if (!structural.Succeeded)
        {
            return structural;
        }

        // Target checks run only after the structural pass succeeds, so each content link reaching
        // them has exactly one id.
        var allowedContentTypes = GetStringSet(settings, "allowedContentTypes");
        return await ValidateContentTargetsAsync(menuItems, allowedContentTypes, contentManager);
    }

    private static void RequirePublishedContentTargets(JsonArray? items)
    {
        foreach (var item in EnumerateItems(items).Where(item =>
                     string.Equals(GetString(item, "ContentType"), "ContentMenuItem", StringComparison.Ordinal)))
        {
            var part = item["ContentMenuItemPart"] as JsonObject;
            if (part is null)
            {
                part = new JsonObject();
                item["ContentMenuItemPart"] = part;
            }

            // Every content menu link at any depth gets this flag, and its part object is created
            // when absent.
            part["CheckContentPermissions"] = true;
        }
    }

    private static MenuValidationResult ValidateItems(
        JsonArray? items,
        int depth,
        int maximumDepth,
        HashSet<string> allowedItemTypes)
    {
        if (items is null)
        {
            return MenuValidationResult.Success;
        }

        // Top-level items are at depth 1. With maxDepth 1, children of a top-level item are at
        // depth 2 and fail here, while an empty nested array at that depth still passes.
        if (depth > maximumDepth && items.Count > 0)
        {
            return new MenuValidationResult(
                false,
                "menu_depth_exceeded",
                $"This menu allows {maximumDepth} level{(maximumDepth == 1 ? string.Empty : "s")}. Move nested items up before saving.");
        }

        // Entries that aren't JSON objects are skipped. Items are checked depth-first, each before
        // its children, and the first failure is returned.
        foreach (var item in items.OfType<JsonObject>())
        {
            var itemResult = ValidateItem(item, allowedItemTypes);
            if (!itemResult.Succeeded)
            {
                return itemResult;
            }

            var nested = item["MenuItemsListPart"]?["MenuItems"] as JsonArray;
            var nestedResult = ValidateItems(nested, depth + 1, maximumDepth, allowedItemTypes);
            if (!nestedResult.Succeeded)
            {
                return nestedResult;
            }
        }

        return MenuValidationResult.Success;
    }

    private static MenuValidationResult ValidateItem(JsonObject item, HashSet<string> allowedItemTypes)
    {
        var type = GetString(item, "ContentType");
        var label = GetString(item, "DisplayText");
        if (string.IsNullOrWhiteSpace(label))
        {
            return new MenuValidationResult(
                false,
                "menu_item_label_required",
                "Every menu item needs a navigation label.");
        }

        // An empty allowed set means no restriction, and an item with no type string passes this
        // check.
        if (allowedItemTypes.Count > 0 && !string.IsNullOrWhiteSpace(type) && !allowedItemTypes.Contains(type))
        {
            return new MenuValidationResult(
                false,
                "menu_item_type_not_allowed",
                $"The menu item type '{type}' is not allowed by this menu's Content Studio configuration.");
        }

        if (string.Equals(type, "LinkMenuItem", StringComparison.Ordinal))
        {
            var linkPart = item["LinkMenuItemPart"] as JsonObject;
            if (string.IsNullOrWhiteSpace(GetString(linkPart, "Url")))
            {
                return new MenuValidationResult(
                    false,
                    "menu_link_url_required",
                    $"The custom link '{label}' needs a URL.");
            }
        }

        // Blank or non-string ids are dropped before counting. So ["a", ""] counts as one and
        // passes, while ["a", "b"] fails.
        if (string.Equals(type, "ContentMenuItem", StringComparison.Ordinal)
            && GetContentTargetIds(item).Count != 1)
        {
            return new MenuValidationResult(
                false,
                "menu_content_target_required",
                $"The content link '{label}' needs exactly one destination.");
        }

        return MenuValidationResult.Success;
    }

    private static async Task<MenuValidationResult> ValidateContentTargetsAsync(
        JsonArray? items,
        HashSet<string> allowedContentTypes,
        global::OrchardCore.ContentManagement.IContentManager contentManager)
    {
        // When no content types are configured there is no restriction, so no items are loaded.
        if (allowedContentTypes.Count == 0)
        {
            return MenuValidationResult.Success;
        }

        var targetIds = EnumerateItems(items)
            .Where(item => string.Equals(GetString(item, "ContentType"), "ContentMenuItem", StringComparison.Ordinal))
            .SelectMany(GetContentTargetIds)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (targetIds.Length == 0)
        {
            return MenuValidationResult.Success;
        }

        // Latest versions are loaded, so a target that exists only as a draft is still found. Ids
        // are checked in traversal order, so the first missing or disallowed target is the one
        // reported.
        var contentItems = (await contentManager.GetAsync(targetIds, VersionOptions.Latest))
            .ToDictionary(item => item.ContentItemId, StringComparer.Ordinal);
        foreach (var targetId in targetIds)
        {
            if (!contentItems.TryGetValue(targetId, out var contentItem))
            {
                return new MenuValidationResult(
                    false,
                    "menu_content_target_not_found",
                    $"The linked content item '{targetId}' does not exist.");
            }

            if (!allowedContentTypes.Contains(contentItem.ContentType))
            {
                return new MenuValidationResult(
                    false,
                    "menu_content_type_not_allowed",
                    $"The linked content type '{contentItem.ContentType}' is not allowed by this menu's Content Studio configuration.");
            }
        }

        return MenuValidationResult.Success;
    }

    private static IEnumerable<JsonObject> EnumerateItems(JsonArray? items)
    {
        if (items is null)
        {
            yield break;
        }

        foreach (var item in items.OfType<JsonObject>())
        {
            yield return item;
            // Yields each object before its nested items, which matches the depth-first order used
            // by ValidateItems.
            foreach (var nested in EnumerateItems(item["MenuItemsListPart"]?["MenuItems"] as JsonArray))
            {
                yield return nested;
            }
        }
    }

    private static IReadOnlyList<string> GetContentTargetIds(JsonObject item)
    {
        var ids = item["ContentMenuItemPart"]?["SelectedContentItem"]?["ContentItemIds"] as JsonArray;
        if (ids is null)
        {
            return Array.Empty<string>();
        }

        return ids
            .Select(value => value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var id) ? id : null)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Cast<string>()
            .ToArray();
    }

    private static string? GetString(JsonObject? item, string property)
    {
        // Returns null when the item or property is missing, or when the value isn't a JSON
        // string, such as a number.
        return item?[property] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    private static HashSet<string> GetStringSet(JsonObject settings, string property)
    {
        // Matching is ordinal and so case-sensitive. Blank and non-string entries are ignored, and
        // a missing or non-array property gives an empty set.
        return settings[property] is JsonArray array
            ? array
                .Select(value => value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text) ? text : null)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
    }
}

internal sealed record MenuValidationResult(bool Succeeded, string? Code, string? Detail)
{
    /// <summary>
    /// One shared success instance with no code or detail; the callers test Succeeded rather than
    /// the code.
    /// </summary>
    public static MenuValidationResult Success { get; } = new(true, null, null);
}
