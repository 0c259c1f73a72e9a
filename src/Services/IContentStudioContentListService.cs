/*
 * Runs a content list query for a user and returns a list result, with optional cancellation.
 */
using System.Security.Claims;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioContentListService
{
    Task<ContentStudioContentListResult> QueryAsync(ClaimsPrincipal user, ContentStudioContentListQuery query, CancellationToken cancellationToken = default);
}
