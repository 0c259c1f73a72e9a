/*
 * Builds one page of content item summaries for a user. It first narrows the content type
 * definitions by an optional collection (or listability), by scope and by the requested types. It
 * then asks the authorization service which of those types the user may view fully or only when
 * owned, and queries the YesSql ContentItemIndex with status, filters, sort and paging. For the
 * returned page it batch-loads published ids, scheduled ids, autoroute paths and the homepage id
 * to fill each summary. LoadStatusSetsAsync is awaited before ApplyStatus, and GetFacetsAsync,
 * which also calls ApplyStatus, runs later in the same call.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using OrchardCore.Autoroute.Core.Indexes;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Records;
using OrchardCore.PublishLater.Indexes;
using YesSql;
using YesSql.Services;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed partial class ContentStudioContentListService(
    IContentDefinitionManager contentDefinitionManager,
    IContentStudioContentAuthorizationService contentAuthorizationService,
    IContentStudioCollectionService collectionService,
    IContentStudioHomepageService homepageService,
    YesSql.ISession session) : IContentStudioContentListService
{
    private readonly IContentDefinitionManager _contentDefinitionManager = contentDefinitionManager;
    private readonly IContentStudioContentAuthorizationService _contentAuthorizationService = contentAuthorizationService;
    private readonly IContentStudioCollectionService _collectionService = collectionService;
    private readonly IContentStudioHomepageService _homepageService = homepageService;
    private readonly YesSql.ISession _session = session;

    /// <summary>
    /// Status value passed to ApplyStatus when counting the scheduled facet.
    /// </summary>
    private const string ScheduledStatus = "SCHEDULED";

    /// <summary>
    /// Returns InvalidCollection when a container id cannot be resolved, ContentTypeNotFound when a
    /// requested type is not allowed, and an empty page when the user may view none of the types.
    /// </summary>
    public async Task<ContentStudioContentListResult> QueryAsync(
        ClaimsPrincipal user,
        ContentStudioContentListQuery query,
        CancellationToken cancellationToken = default)
    {
        // A collection is resolved only when a container id is given; a null result for a given id
        // means it could not be resolved for this user.
        var collection = query.ContainerContentItemId is null ? null : await _collectionService.ResolveAsync(user, query.ContainerContentItemId);
        if (query.ContainerContentItemId is not null && collection is null)
        {
            return new(ContentStudioContentListFailure.InvalidCollection, null);
        }

        // Inside a collection, the collection's Allows check decides which types qualify;
        // otherwise only listable types do. This set is computed before scope and type filtering
        // and is reused for facets.
        var allDefinitions = (await _contentDefinitionManager.ListTypeDefinitionsAsync())
            .Where(definition => collection != null ? collection.Allows(definition.Name) : definition.IsListable())
            .ToArray();

        // Ordinal set, so type names are case-sensitive and duplicates collapse. For example, if
        // only "Article" exists, a request for "article" returns ContentTypeNotFound.
        var requestedTypes = query.ContentTypes.ToHashSet(StringComparer.Ordinal);
        if (requestedTypes.Any(type => allDefinitions.All(definition => !string.Equals(definition.Name, type, StringComparison.Ordinal))))
        {
            return new(ContentStudioContentListFailure.ContentTypeNotFound, null);
        }

        // An empty requested set keeps every in-scope type.
        var definitions = allDefinitions
            .Where(definition => IsInScope(definition, query.Scope))
            .Where(definition => requestedTypes.Count == 0 || requestedTypes.Contains(definition.Name))
            .ToArray();

        // All holds types the user may see in full; Own holds types the user may see only for
        // items they own.
        var visibleTypes = await _contentAuthorizationService.GetViewableTypesAsync(user, definitions);
        if (visibleTypes.All.Count == 0 && visibleTypes.Own.Count == 0)
        {
            return EmptyResult(query);
        }

        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        await LoadStatusSetsAsync(cancellationToken);
        // Scheduling is taken into account only when at least one selected type has a
        // PublishLaterPart.
        var matching = ApplyStatus(BuildQuery(visibleTypes, userId), query.Status, definitions.Any(HasPublishLaterPart));

        // A null id list from GetSelectedIdsAsync leaves the query unrestricted by id (see
        // ApplyFilters).
        matching = ApplyFilters(matching, query, await GetSelectedIdsAsync(query, collection));
        // The total is counted before sorting and paging, so it covers every matching row.
        var total = await matching.CountAsync(cancellationToken);
        // Page is 1-based. For example, Page 3 with PageSize 20 skips 40 rows and takes 20.
        var items = (await ApplySort(matching, query.Sort)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ListAsync(cancellationToken))
            .ToArray();

        // Distinct keeps the id lists used for the published and scheduled lookups free of
        // repeats.
        var contentItemIds = items.Select(item => item.ContentItemId).Distinct(StringComparer.Ordinal).ToArray();
        var publishedIds = await GetPublishedIdsAsync(contentItemIds, cancellationToken);
        var scheduledIds = await GetScheduledIdsAsync(contentItemIds, cancellationToken);
        // Routes are keyed by DocumentId, so each returned row is looked up by its own document.
        var routes = await GetRoutesAsync(items.Select(item => item.DocumentId).ToArray(), cancellationToken);
        var homepageContentItemId = await _homepageService.GetHomepageContentItemIdAsync();

        // The homepage match ignores case, unlike the ordinal id comparisons used elsewhere.
        var summaries = items.Select(item => new ContentItemSummary(
                item.ContentItemId,
                item.ContentType,
                item.DisplayText,
                GetStatus(item, publishedIds, scheduledIds),
                item.ModifiedUtc,
                item.Author,
                routes.GetValueOrDefault(item.DocumentId),
                string.Equals(item.ContentItemId, homepageContentItemId, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        // Facets ignore scope, type, search, author and date filters; they start from
        // allDefinitions.
        var facets = query.IncludeFacets ? await GetFacetsAsync(user, allDefinitions, cancellationToken) : null;
        return new(
            ContentStudioContentListFailure.None,
            new(query.Page, query.PageSize, total, (query.Page * query.PageSize) < total, summaries, facets));
    }

    /// <summary>
    /// Keeps the same result shape as a normal page, with zeroed facets only when facets were
    /// requested.
    /// </summary>
    private static ContentStudioContentListResult EmptyResult(ContentStudioContentListQuery query) =>
        new(
            ContentStudioContentListFailure.None,
            new(query.Page, query.PageSize, 0, false, [], query.IncludeFacets ? new(0, 0, 0, []) : null));

    /// <summary>
    /// Chooses one of three predicates. If both sets are non-empty, a row matches when its type is
    /// fully viewable, or when its type is own-only and the caller owns it. If only Own is
    /// non-empty, owner matching applies to every row. Callers return early when both sets are
    /// empty, so the last branch handles All-only.
    /// </summary>
    private IQueryIndex<ContentItemIndex> BuildQuery(ContentStudioViewableContentTypes visibleTypes, string userId)
    {
        var query = _session.QueryIndex<ContentItemIndex>();
        if (visibleTypes.All.Count > 0 && visibleTypes.Own.Count > 0)
        {
            return query.Where(index => index.ContentType.IsIn(visibleTypes.All) ||
                (index.ContentType.IsIn(visibleTypes.Own) && index.Owner == userId));
        }

        if (visibleTypes.All.Count <= 0)
        {
            return query.Where(index => index.ContentType.IsIn(visibleTypes.Own) && index.Owner == userId);
        }

        return query.Where(index => index.ContentType.IsIn(visibleTypes.All));
    }

    /// <summary>
    /// Each non-null request field adds an AND condition; a null field leaves the query unchanged.
    /// The date bound is inclusive.
    /// </summary>
    private static IQueryIndex<ContentItemIndex> ApplyFilters(
        IQueryIndex<ContentItemIndex> query,
        ContentStudioContentListQuery request,
        string[]? contentItemIds)
    {
        if (contentItemIds is not null)
        {
            query = query.Where(index => index.ContentItemId.IsIn(contentItemIds));
        }

        if (request.Search is not null)
        {
            // Substring match on DisplayText.
            query = query.Where(index => index.DisplayText.Contains(request.Search));
        }

        if (request.Author is not null)
        {
            query = query.Where(index => index.Author == request.Author);
        }

        return request.ModifiedSinceUtc is null
            ? query
            : query.Where(index => index.ModifiedUtc >= request.ModifiedSinceUtc);
    }

    /// <summary>
    /// Sort keys must match exactly; any other value, including an unrecognized case, falls back to
    /// newest-modified first.
    /// </summary>
    private static IQueryIndex<ContentItemIndex> ApplySort(IQueryIndex<ContentItemIndex> query, string sort) =>
        sort switch
        {
            "MODIFIED-ASC" => query.OrderBy(index => index.ModifiedUtc),
            "TITLE-ASC" => query.OrderBy(index => index.DisplayText),
            "TITLE-DESC" => query.OrderByDescending(index => index.DisplayText),
            _ => query.OrderByDescending(index => index.ModifiedUtc),
        };

    /// <summary>
    /// Counts only library-content types the user can view. "all" counts latest versions. "drafts"
    /// counts latest unpublished versions, with scheduled ones excluded when scheduling applies.
    /// "scheduled" is zero when no type has a PublishLaterPart.
    /// </summary>
    private async Task<ContentListFacets> GetFacetsAsync(
        ClaimsPrincipal user,
        IReadOnlyCollection<ContentTypeDefinition> allDefinitions,
        CancellationToken cancellationToken)
    {
        var definitions = allDefinitions.Where(ContentStudioContentTypeClassification.IsLibraryContent).ToArray();
        var visibleTypes = await _contentAuthorizationService.GetViewableTypesAsync(user, definitions);
        if (visibleTypes.All.Count == 0 && visibleTypes.Own.Count == 0)
        {
            return new(0, 0, 0, []);
        }

        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        var supportsScheduling = definitions.Any(HasPublishLaterPart);
        var all = await BuildQuery(visibleTypes, userId).Where(index => index.Latest).CountAsync(cancellationToken);
        var drafts = await ExcludeScheduled(BuildQuery(visibleTypes, userId).Where(index => index.Latest && !index.Published), supportsScheduling)
            .CountAsync(cancellationToken);
        var scheduled = supportsScheduling
            ? await ApplyStatus(BuildQuery(visibleTypes, userId), ScheduledStatus, true).CountAsync(cancellationToken)
            : 0;
        // Loads every matching latest index row, then drops blank authors and de-duplicates and
        // sorts the rest case-insensitively.
        var authors = (await BuildQuery(visibleTypes, userId).Where(index => index.Latest && index.Author != null).ListAsync(cancellationToken))
            .Select(index => index.Author!)
            .Where(author => !string.IsNullOrWhiteSpace(author))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new(all, drafts, scheduled, authors);
    }

    private async Task<IReadOnlyDictionary<long, string>> GetRoutesAsync(
        long[] documentIds,
        CancellationToken cancellationToken)
    {
        // Returns early so that no query is sent with an empty IN list.
        if (documentIds.Length == 0)
        {
            return new Dictionary<long, string>();
        }

        // A null ContainedContentItemId keeps the item's own route and leaves out routes of items
        // contained within it. If a document still has several routes, the first one is used.
        var indexes = await _session.QueryIndex<AutoroutePartIndex>(index =>
            index.DocumentId.IsIn(documentIds) && index.ContainedContentItemId == null).ListAsync(cancellationToken);

        return indexes
            .GroupBy(index => index.DocumentId)
            .ToDictionary(group => group.Key, group => group.First().Path);
    }

    /// <summary>
    /// Collects ids that have any published version, so an unpublished latest row can be marked as
    /// published-with-draft.
    /// </summary>
    private async Task<HashSet<string>> GetPublishedIdsAsync(string[] ids, CancellationToken cancellationToken)
    {
        if (ids.Length == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        var indexes = await _session.QueryIndex<ContentItemIndex>(index =>
            index.Published && index.ContentItemId.IsIn(ids)).ListAsync(cancellationToken);

        return indexes.Select(index => index.ContentItemId).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// An id counts as scheduled when its latest version is unpublished and has a scheduled publish
    /// date.
    /// </summary>
    private async Task<HashSet<string>> GetScheduledIdsAsync(string[] ids, CancellationToken cancellationToken)
    {
        if (ids.Length == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        var indexes = await _session.QueryIndex<PublishLaterPartIndex>(index =>
            index.Latest && !index.Published && index.ScheduledPublishDateTimeUtc != null && index.ContentItemId.IsIn(ids))
            .ListAsync(cancellationToken);

        return indexes.Select(index => index.ContentItemId).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Precedence is scheduled, then published, then published-with-draft, then draft. For example,
    /// an unpublished latest row whose id has a published version gives "published-with-draft",
    /// while an unpublished row that is not the latest version gives "draft".
    /// </summary>
    private static string GetStatus(
        ContentItemIndex item,
        HashSet<string> publishedIds,
        HashSet<string> scheduledIds)
    {
        if (scheduledIds.Contains(item.ContentItemId))
        {
            return "scheduled";
        }

        if (item.Published)
        {
            return "published";
        }

        return item.Latest && publishedIds.Contains(item.ContentItemId) ? "published-with-draft" : "draft";
    }

    /// <summary>
    /// Detects scheduling support by the attached part's name, compared case-sensitively.
    /// </summary>
    private static bool HasPublishLaterPart(ContentTypeDefinition definition) =>
        definition.Parts.Any(part => string.Equals(part.PartDefinition.Name, "PublishLaterPart", StringComparison.Ordinal));

    /// <summary>
    /// Any scope value that is not recognized keeps every type.
    /// </summary>
    private static bool IsInScope(ContentTypeDefinition definition, string scope) =>
        scope switch
        {
            "LIBRARY" => ContentStudioContentTypeClassification.IsLibraryContent(definition),
            "STRUCTURE" => ContentStudioContentTypeClassification.IsStructureRoot(definition),
            "MENUS" => string.Equals(definition.Name, "Menu", StringComparison.Ordinal),
            "TAXONOMIES" => string.Equals(definition.Name, "Taxonomy", StringComparison.Ordinal),
            _ => true,
        };
}
