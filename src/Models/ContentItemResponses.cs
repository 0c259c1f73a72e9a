/*
 * Immutable records shape a paged content listing, where each page carries item summaries and,
 * optionally, facet counts.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record ContentItemSummary(
    string ContentItemId,
    string ContentType,
    string DisplayText,
    string Status,
    DateTime? ModifiedUtc,
    string Author,
    string Route,
    bool IsHomepage);

public sealed record ContentListFacets(
    int All,
    int Drafts,
    int Scheduled,
    IReadOnlyList<string> Authors);

/// <summary>
/// Facets defaults to null, so a page built without it carries no facet data.
/// </summary>
public sealed record PagedContentItemsResponse(
    int Page,
    int PageSize,
    int Total,
    bool HasMore,
    IReadOnlyList<ContentItemSummary> Items,
    ContentListFacets Facets = null);
