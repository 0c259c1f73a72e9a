using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Records;
using OrchardCore.Lists.Models;
using OrchardCore.PublishLater.Indexes;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed partial class ContentStudioContentListService
{
    private HashSet<string> _publishedIds = new(StringComparer.Ordinal);
    private HashSet<string> _scheduledIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Loads what a status needs to know beyond a version's own row: which items have a published
    /// version, and which wait for a PublishLater date (a latest unpublished version with a schedule).
    /// </summary>
    private async Task LoadStatusSetsAsync(CancellationToken cancellationToken)
    {
        _publishedIds = (await _session.QueryIndex<ContentItemIndex>(index => index.Published).ListAsync(cancellationToken))
            .Select(index => index.ContentItemId)
            .ToHashSet(StringComparer.Ordinal);
        _scheduledIds = (await _session.QueryIndex<PublishLaterPartIndex>(index =>
                index.Latest && !index.Published && index.ScheduledPublishDateTimeUtc != null).ListAsync(cancellationToken))
            .Select(index => index.ContentItemId)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Keeps the versions a list status names. Every status keeps latest versions only, so the statuses
    /// split the list as the summaries report it: published, published-with-draft (a draft over a
    /// published version), draft (never published), and scheduled (an unpublished latest version with a
    /// PublishLater date), which the draft statuses leave out; drafts is both kinds of draft.
    /// </summary>
    private IQueryIndex<ContentItemIndex> ApplyStatus(IQueryIndex<ContentItemIndex> query, string status, bool supportsScheduling)
    {
        var publishedIds = _publishedIds;
        var scheduledIds = _scheduledIds;
        return status switch
        {
            "PUBLISHED" => query.Where(index => index.Latest && index.Published),
            "PUBLISHED-WITH-DRAFT" => ExcludeScheduled(
                query.Where(index => index.Latest && !index.Published && index.ContentItemId.IsIn(publishedIds)),
                supportsScheduling),
            "DRAFT" => ExcludeScheduled(
                query.Where(index => index.Latest && !index.Published && !index.ContentItemId.IsIn(publishedIds)),
                supportsScheduling),
            "DRAFTS" => ExcludeScheduled(query.Where(index => index.Latest && !index.Published), supportsScheduling),
            ScheduledStatus => supportsScheduling
                ? query.Where(index => index.Latest && !index.Published && index.ContentItemId.IsIn(scheduledIds))
                : query.Where(index => false),
            _ => query.Where(index => index.Latest),
        };
    }

    /// <summary>Leaves out items whose latest version waits for a PublishLater date; types without PublishLaterPart have none.</summary>
    private IQueryIndex<ContentItemIndex> ExcludeScheduled(IQueryIndex<ContentItemIndex> query, bool supportsScheduling)
    {
        var scheduledIds = _scheduledIds;
        return supportsScheduling
            ? query.Where(index => !index.ContentItemId.IsIn(scheduledIds))
            : query;
    }

    /// <summary>
    /// The ids the list is narrowed to: the selected ids, and within a collection only the items its
    /// container holds (their ContainedPart names the container). Null when nothing narrows the list.
    /// </summary>
    private async Task<string[]?> GetSelectedIdsAsync(
        ContentStudioContentListQuery query,
        ContentStudioCollectionContext? collection)
    {
        var selected = query.ContentItemIds.Count > 0 ? query.ContentItemIds.ToHashSet(StringComparer.Ordinal) : null;
        if (collection is null)
        {
            return selected?.ToArray();
        }

        var containedTypes = collection.Settings.ContainedContentTypes ?? [];
        var candidates = await _session.Query<ContentItem, ContentItemIndex>()
            .Where(index => index.Latest && index.ContentType.IsIn(containedTypes))
            .ListAsync();

        return candidates
            .Where(item => item.TryGet<ContainedPart>(out var part) &&
                string.Equals(part.ListContentItemId, collection.Container.ContentItemId, StringComparison.Ordinal))
            .Select(item => item.ContentItemId)
            .Where(id => selected is null || selected.Contains(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
