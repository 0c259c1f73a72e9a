/*
 * Projects a content item into its API response for a user, with an optional homepage override,
 * and tells whether the item is versionable.
 */
using System.Security.Claims;
using OrchardCore.ContentManagement;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioContentItemProjectionService
{
    Task<ContentItemResponse> CreateResponseAsync(ClaimsPrincipal user, ContentItem contentItem, bool? isHomepageOverride = null);
    Task<bool> IsVersionableAsync(ContentItem contentItem);
}
