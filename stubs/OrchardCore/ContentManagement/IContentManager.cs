// Stand-in for Orchard Core's content manager contract (OrchardCore.ContentManagement): versions of content items kept in the YesSql stand-in.
using Microsoft.AspNetCore.Routing;
using OrchardCore.ContentManagement.Handlers;
using YesSql;

namespace OrchardCore.ContentManagement;

/// <summary>Creates, reads, versions and removes content items.</summary>
public interface IContentManager
{
    Task<ContentItem> NewAsync(string contentType);

    /// <summary>Stores a new item as a draft or published version; false when a handler cancelled it.</summary>
    Task<bool> CreateAsync(ContentItem contentItem, VersionOptions? options = null);

    Task<ContentItem?> GetAsync(string contentItemId, VersionOptions options);

    Task<IEnumerable<ContentItem>> GetAsync(IEnumerable<string> contentItemIds, VersionOptions? options = null);

    Task<ContentItem?> GetVersionAsync(string contentItemVersionId);

    Task<bool> HasPublishedVersionAsync(ContentItem contentItem);

    Task UpdateAsync(ContentItem contentItem);

    Task<ContentValidateResult> ValidateAsync(ContentItem contentItem);

    Task SaveDraftAsync(ContentItem contentItem);

    Task<bool> PublishAsync(ContentItem contentItem);

    Task<bool> UnpublishAsync(ContentItem contentItem);

    Task DiscardDraftAsync(ContentItem contentItem);

    Task<ContentItem> CloneAsync(ContentItem contentItem);

    Task<bool> RemoveAsync(ContentItem contentItem);

    /// <summary>Makes a stored version the latest draft of its item.</summary>
    Task<ContentValidateResult> RestoreAsync(ContentItem contentItem);

    Task<TAspect> PopulateAspectAsync<TAspect>(ContentItem contentItem, TAspect aspect);
}

/// <summary>Which version of a content item to read or write.</summary>
public sealed class VersionOptions
{
    private VersionOptions(bool isLatest = false, bool isPublished = false, bool isDraft = false, bool isDraftRequired = false)
    {
        IsLatest = isLatest;
        IsPublished = isPublished;
        IsDraftRequired = isDraftRequired;
    }

    /// <summary>The latest version, draft or published.</summary>
    public static VersionOptions Latest { get; } = new(isLatest: true);

    /// <summary>The published version.</summary>
    public static VersionOptions Published { get; } = new(isPublished: true);

    /// <summary>The latest version when it is a draft; a new item is created as a draft.</summary>
    public static VersionOptions Draft { get; } = new(isDraft: true);

    /// <summary>A draft version, made from the published one when there is no draft yet.</summary>
    public static VersionOptions DraftRequired { get; } = new(isDraft: true, isDraftRequired: true);

    public bool IsLatest { get; }

    public bool IsPublished { get; }

    public bool IsDraftRequired { get; }
}

/// <summary>Metadata of a content item gathered through <see cref="IContentManager.PopulateAspectAsync{TAspect}"/>.</summary>
public class ContentItemMetadata
{
    public RouteValueDictionary? DisplayRouteValues { get; set; }
}

/// <summary>The URL a content item is previewed at, when a part provides one.</summary>
public class PreviewAspect
{
    public string? PreviewUrl { get; set; }
}

/// <summary>Keeps content items of the current request so reads return the stored instance.</summary>
public interface IContentManagerSession
{
    void Store(ContentItem item);

    bool RecallContentItemId(string contentItemId, out ContentItem item);
}

internal sealed class ContentManagerSession : IContentManagerSession
{
    private readonly Dictionary<string, ContentItem> _items = new(StringComparer.Ordinal);

    public void Store(ContentItem item) => _items[item.ContentItemId] = item;

    public bool RecallContentItemId(string contentItemId, out ContentItem item) => _items.TryGetValue(contentItemId, out item!);
}

public static class ContentManagerExtensions
{
    /// <summary>Builds an aspect of the content item, starting from a new instance.</summary>
    public static Task<TAspect> PopulateAspectAsync<TAspect>(this IContentManager contentManager, ContentItem contentItem) where TAspect : new() =>
        contentManager.PopulateAspectAsync(contentItem, new TAspect());

    /// <summary>Gets the published item, or the item contained at <paramref name="jsonPath"/> inside it (e.g. <c>BagPart.ContentItems[0]</c>).</summary>
    public static async Task<ContentItem?> GetAsync(this IContentManager contentManager, string contentItemId, string? jsonPath)
    {
        var contentItem = await contentManager.GetAsync(contentItemId, VersionOptions.Published);
        if (contentItem is null || string.IsNullOrEmpty(jsonPath))
        {
            return contentItem;
        }

        System.Text.Json.Nodes.JsonNode? node = contentItem.Content;
        foreach (var segment in jsonPath.Replace("[", ".", StringComparison.Ordinal).Replace("]", string.Empty, StringComparison.Ordinal)
            .Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            node = int.TryParse(segment, out var index) && node is System.Text.Json.Nodes.JsonArray array
                ? index < array.Count ? array[index] : null
                : node?[segment];
        }

        return node is System.Text.Json.Nodes.JsonObject contained
            ? System.Text.Json.JsonSerializer.Deserialize<ContentItem>(contained, System.Text.Json.JOptions.Default)
            : null;
    }

    /// <summary>Lists the query's content items through the content manager's session.</summary>
    public static async Task<IEnumerable<ContentItem>> ListAsync(this IQuery<ContentItem> query, IContentManager contentManager)
    {
        var items = await query.ListAsync();
        return items.ToArray();
    }
}
