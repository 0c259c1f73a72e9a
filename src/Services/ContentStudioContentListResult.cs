/*
 * Pairs a list failure kind with the paged response, which defaults to null.
 */
using ZenriTra.OrchardCore.ContentStudio.Api.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed record ContentStudioContentListResult(
    ContentStudioContentListFailure Failure,
    PagedContentItemsResponse Response = null);
