// Stand-in for Orchard Core's default content manager (OrchardCore.ContentManagement): Orchard versioning over the YesSql stand-in, with the content and part handlers run around each operation.
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using OrchardCore.ContentManagement.Handlers;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Records;
using OrchardCore.Modules;
using YesSql;

namespace OrchardCore.ContentManagement;

/// <summary>
/// Every version of an item is one document; at most one version is <c>Latest</c> and at most one is <c>Published</c>.
/// </summary>
internal sealed class ContentManager(
    YesSql.ISession session,
    IEnumerable<IContentHandler> handlers,
    IContentPartHandlerResolver partHandlerResolver,
    ITypeActivatorFactory<ContentPart> partActivators,
    IContentDefinitionManager definitionManager,
    IContentManagerSession contentManagerSession,
    IClock clock,
    IHttpContextAccessor httpContextAccessor) : IContentManager
{
    private readonly IContentHandler[] _handlers = handlers.ToArray();

    /// <summary>
    /// Orchard's content manager activates typed parts and runs the activating and initializing
    /// handlers. This stub runs no handler: it only adds an empty JSON object for each part of the
    /// type definition and for each field of those parts, and a type without a definition yields an
    /// item with no parts.
    /// </summary>
    public async Task<ContentItem> NewAsync(string contentType)
    {
        var contentItem = new ContentItem
        {
            ContentType = contentType,
            ContentItemId = IdGenerator.GenerateId(),
        };

        var definition = await definitionManager.GetTypeDefinitionAsync(contentType);
        foreach (var typePart in definition?.Parts ?? [])
        {
            if (contentItem.Content[typePart.Name] is not System.Text.Json.Nodes.JsonObject part)
            {
                contentItem.Content[typePart.Name] = part = [];
            }

            foreach (var field in typePart.PartDefinition.Fields)
            {
                part[field.Name] ??= new System.Text.Json.Nodes.JsonObject();
            }
        }

        return contentItem;
    }

    public async Task<bool> CreateAsync(ContentItem contentItem, VersionOptions? options = null)
    {
        options ??= VersionOptions.Published;
        contentItem.ContentItemId ??= IdGenerator.GenerateId();
        contentItem.ContentItemVersionId ??= IdGenerator.GenerateId();
        var now = clock.UtcNow;
        contentItem.CreatedUtc ??= now;
        contentItem.ModifiedUtc ??= now;
        var user = httpContextAccessor.HttpContext?.User;
        contentItem.Owner ??= user?.FindFirstValue(ClaimTypes.NameIdentifier)!;
        contentItem.Author ??= user?.Identity?.Name!;

        var context = new CreateContentContext(contentItem);
        foreach (var handler in _handlers)
        {
            await handler.CreatingAsync(context);
        }

        if (context.Cancel)
        {
            return false;
        }

        contentItem.Latest = true;
        contentItem.Published = false;
        await session.SaveAsync(contentItem);
        foreach (var handler in _handlers.Reverse())
        {
            await handler.CreatedAsync(context);
        }

        return !options.IsPublished || await PublishAsync(contentItem);
    }

    public async Task<ContentItem?> GetAsync(string contentItemId, VersionOptions options)
    {
        // This stub only recalls items from the content manager session and never stores the items
        // it loads there. Orchard stores each loaded item and also runs the loading and loaded
        // handlers on it, which this stub skips.
        if (contentManagerSession.RecallContentItemId(contentItemId, out var recalled)
            && ((options.IsPublished && recalled.Published) || (options.IsLatest && recalled.Latest)))
        {
            return recalled;
        }

        if (options.IsPublished)
        {
            return await FindAsync(index => index.ContentItemId == contentItemId && index.Published);
        }

        var latest = await FindAsync(index => index.ContentItemId == contentItemId && index.Latest);
        if (options.IsLatest || latest is null)
        {
            return latest;
        }

        if (!latest.Published)
        {
            return latest;
        }

        // When a draft is required, Orchard builds the new version through the versioning and
        // versioned handlers. This stub copies the published version's JSON and runs no handler.
        if (!options.IsDraftRequired)
        {
            return null;
        }

        // Draft required: the published version stays published, a copy becomes the latest draft.
        var draft = latest.Clone();
        draft.Id = 0;
        draft.ContentItemVersionId = IdGenerator.GenerateId();
        draft.CreatedUtc = clock.UtcNow;
        draft.Published = false;
        draft.Latest = true;
        latest.Latest = false;
        await session.SaveAsync(latest);
        await session.SaveAsync(draft);
        return draft;
    }

    public async Task<IEnumerable<ContentItem>> GetAsync(IEnumerable<string> contentItemIds, VersionOptions? options = null)
    {
        var items = new List<ContentItem>();
        foreach (var contentItemId in contentItemIds)
        {
            if (await GetAsync(contentItemId, options ?? VersionOptions.Published) is { } item)
            {
                items.Add(item);
            }
        }

        return items;
    }

    public Task<ContentItem?> GetVersionAsync(string contentItemVersionId) =>
        FindAsync(index => index.ContentItemVersionId == contentItemVersionId);

    public async Task<bool> HasPublishedVersionAsync(ContentItem contentItem) =>
        contentItem.Published || await FindAsync(index => index.ContentItemId == contentItem.ContentItemId && index.Published) is not null;

    public async Task UpdateAsync(ContentItem contentItem)
    {
        contentItem.ModifiedUtc = clock.UtcNow;
        contentItem.Author = httpContextAccessor.HttpContext?.User.Identity?.Name ?? contentItem.Author;
        var context = new UpdateContentContext(contentItem);
        foreach (var handler in _handlers)
        {
            await handler.UpdatingAsync(context);
        }

        // Part handlers run only here, for Updated, and in ValidateAsync. Orchard forwards most
        // content events, Updating among them, to part handlers, so those other part hooks never
        // fire in this stub.
        await InvokePartHandlersAsync(contentItem, (handler, part) => handler.UpdatedAsync(context, part));
        foreach (var handler in _handlers.Reverse())
        {
            await handler.UpdatedAsync(context);
        }

        await session.SaveAsync(contentItem);
    }

    public async Task<ContentValidateResult> ValidateAsync(ContentItem contentItem)
    {
        var context = new ValidateContentContext(contentItem);
        foreach (var handler in _handlers)
        {
            await handler.ValidatingAsync(context);
        }

        await InvokePartHandlersAsync(contentItem, (handler, part) => handler.ValidatingAsync(context, part));
        return context.ContentValidateResult;
    }

    public async Task SaveDraftAsync(ContentItem contentItem)
    {
        if (!contentItem.Latest || contentItem.Published)
        {
            return;
        }

        contentItem.ModifiedUtc = clock.UtcNow;
        await session.SaveAsync(contentItem);
    }

    public async Task<bool> PublishAsync(ContentItem contentItem)
    {
        if (contentItem.Published)
        {
            return true;
        }

        var context = new PublishContentContext(contentItem);
        foreach (var handler in _handlers)
        {
            await handler.PublishingAsync(context);
        }

        if (context.Cancel)
        {
            return false;
        }

        await MarkOtherVersionsAsync(contentItem, clearLatest: true, clearPublished: true);
        var now = clock.UtcNow;
        contentItem.Published = true;
        contentItem.Latest = true;
        contentItem.PublishedUtc = now;
        contentItem.ModifiedUtc = now;
        await session.SaveAsync(contentItem);
        foreach (var handler in _handlers.Reverse())
        {
            await handler.PublishedAsync(context);
        }

        return true;
    }

    public async Task<bool> UnpublishAsync(ContentItem contentItem)
    {
        var published = contentItem.Published
            ? contentItem
            : await FindAsync(index => index.ContentItemId == contentItem.ContentItemId && index.Published);
        if (published is null)
        {
            return true;
        }

        var context = new PublishContentContext(published);
        foreach (var handler in _handlers)
        {
            await handler.UnpublishingAsync(context);
        }

        if (context.Cancel)
        {
            return false;
        }

        published.Published = false;
        published.ModifiedUtc = clock.UtcNow;
        await session.SaveAsync(published);
        foreach (var handler in _handlers.Reverse())
        {
            await handler.UnpublishedAsync(context);
        }

        return true;
    }

    public async Task DiscardDraftAsync(ContentItem contentItem)
    {
        if (contentItem.Published || !contentItem.Latest)
        {
            throw new InvalidOperationException("Not a draft version.");
        }

        var published = await FindAsync(index => index.ContentItemId == contentItem.ContentItemId && index.Published);
        if (published is null)
        {
            await RemoveAsync(contentItem);
            return;
        }

        session.Delete(contentItem);
        published.Latest = true;
        await session.SaveAsync(published);
    }

    public async Task<ContentItem> CloneAsync(ContentItem contentItem)
    {
        // Orchard runs the cloning and cloned handlers when it clones an item. This stub copies
        // the JSON, and only the create handlers run on the clone, which is kept as a draft.
        var clone = contentItem.Clone();
        clone.Id = 0;
        clone.ContentItemId = IdGenerator.GenerateId();
        clone.ContentItemVersionId = null!;
        clone.CreatedUtc = null;
        clone.ModifiedUtc = null;
        clone.PublishedUtc = null;
        clone.Owner = null!;
        clone.Author = null!;
        await CreateAsync(clone, VersionOptions.Draft);
        return clone;
    }

    public async Task<bool> RemoveAsync(ContentItem contentItem)
    {
        var context = new RemoveContentContext(contentItem);
        foreach (var handler in _handlers)
        {
            await handler.RemovingAsync(context);
        }

        if (context.Cancel)
        {
            return false;
        }

        // Like Orchard, the versions stay stored but none is latest or published any more.
        foreach (var version in await session.Query<ContentItem, ContentItemIndex>()
            .Where(index => index.ContentItemId == contentItem.ContentItemId && (index.Latest || index.Published)).ListAsync())
        {
            version.Latest = false;
            version.Published = false;
            await session.SaveAsync(version);
        }

        contentItem.Latest = false;
        contentItem.Published = false;
        foreach (var handler in _handlers.Reverse())
        {
            await handler.RemovedAsync(context);
        }

        return true;
    }

    public async Task<ContentValidateResult> RestoreAsync(ContentItem contentItem)
    {
        var result = await ValidateAsync(contentItem);
        if (!result.Succeeded)
        {
            return result;
        }

        // The restored version becomes a new latest draft; the version it came from stays in the history.
        session.Detach(contentItem);
        contentItem.Id = 0;
        contentItem.ContentItemVersionId = IdGenerator.GenerateId();
        contentItem.Published = false;
        contentItem.CreatedUtc = contentItem.ModifiedUtc = clock.UtcNow;
        await MarkOtherVersionsAsync(contentItem, clearLatest: true, clearPublished: false);
        contentItem.Latest = true;
        await session.SaveAsync(contentItem);
        return result;
    }

    public Task<TAspect> PopulateAspectAsync<TAspect>(ContentItem contentItem, TAspect aspect)
    {
        // Only ContentItemMetadata is filled, and only with display route values. Orchard lets
        // every content handler contribute to any aspect and also fills the edit, create and
        // remove routes of the metadata.
        if (aspect is ContentItemMetadata metadata)
        {
            metadata.DisplayRouteValues = new()
            {
                ["Area"] = "OrchardCore.Contents",
                ["Controller"] = "Item",
                ["Action"] = "Display",
                ["ContentItemId"] = contentItem.ContentItemId,
            };
        }

        return Task.FromResult(aspect);
    }

    /// <summary>Stores imported items as the JSON says (published or draft), running the import events.</summary>
    public async Task ImportAsync(IEnumerable<ContentItem> contentItems)
    {
        foreach (var contentItem in contentItems)
        {
            var original = await FindAsync(index => index.ContentItemVersionId == contentItem.ContentItemVersionId);
            var context = new ImportContentContext(contentItem);
            foreach (var handler in _handlers)
            {
                await handler.ImportingAsync(context);
            }

            if (original is not null)
            {
                contentItem.Id = original.Id;
                session.Detach(original);
            }

            contentItem.ContentItemVersionId ??= IdGenerator.GenerateId();
            var now = clock.UtcNow;
            contentItem.CreatedUtc ??= now;
            contentItem.ModifiedUtc ??= now;
            if (contentItem.Published && !contentItem.Latest
                && await FindAsync(index => index.ContentItemId == contentItem.ContentItemId && index.Latest) is null)
            {
                contentItem.Latest = true;
            }

            contentItem.Latest = contentItem.Latest || !contentItem.Published;
            await MarkOtherVersionsAsync(contentItem, contentItem.Latest, contentItem.Published);
            await session.SaveAsync(contentItem);
            foreach (var handler in _handlers.Reverse())
            {
                await handler.ImportedAsync(context);
            }
        }
    }

    private async Task InvokePartHandlersAsync(ContentItem contentItem, Func<IContentPartHandler, ContentPart, Task> invoke)
    {
        var definition = await definitionManager.GetTypeDefinitionAsync(contentItem.ContentType);
        foreach (var typePart in definition?.Parts ?? [])
        {
            var partHandlers = partHandlerResolver.GetHandlers(typePart.PartDefinition.Name);
            if (partHandlers.Count == 0)
            {
                continue;
            }

            var activator = partActivators.GetTypeActivator(typePart.PartDefinition.Name);
            var part = contentItem.Get(activator.Type, typePart.Name) as ContentPart;
            if (part is null)
            {
                part = activator.CreateInstance();
                contentItem.Weld(typePart.Name, part);
            }

            foreach (var handler in partHandlers)
            {
                await invoke(handler, part);
            }
        }
    }

    private async Task MarkOtherVersionsAsync(ContentItem contentItem, bool clearLatest, bool clearPublished)
    {
        var versions = await session.Query<ContentItem, ContentItemIndex>()
            .Where(index => index.ContentItemId == contentItem.ContentItemId && ((clearLatest && index.Latest) || (clearPublished && index.Published)))
            .ListAsync();
        foreach (var version in versions.Where(version => !ReferenceEquals(version, contentItem)
            && version.ContentItemVersionId != contentItem.ContentItemVersionId))
        {
            version.Latest &= !clearLatest;
            version.Published &= !clearPublished;
            await session.SaveAsync(version);
        }
    }

    private Task<ContentItem?> FindAsync(System.Linq.Expressions.Expression<Func<ContentItemIndex, bool>> predicate) =>
        session.Query<ContentItem, ContentItemIndex>().Where(predicate).FirstOrDefaultAsync();
}
