/*
 * Contract that returns, for a user and content item id, its published menu dependencies as a
 * read-only list.
 */
using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioMenuDependencyService
{
    Task<IReadOnlyList<ContentMenuDependency>> GetPublishedDependenciesAsync(ClaimsPrincipal user, string contentItemId);
}
