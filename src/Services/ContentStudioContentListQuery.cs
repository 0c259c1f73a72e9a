/*
 * Bundles the filters, sort order, paging and facet flag of one content list request into a single
 * immutable value.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed record ContentStudioContentListQuery(
    string Scope,
    IReadOnlyCollection<string> ContentTypes,
    IReadOnlyCollection<string> ContentItemIds,
    string ContainerContentItemId,
    string Status,
    string Search,
    string Author,
    DateTime? ModifiedSinceUtc,
    string Sort,
    int Page,
    int PageSize,
    bool IncludeFacets);
