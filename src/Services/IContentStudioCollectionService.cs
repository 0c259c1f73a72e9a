/*
 * Resolves a container into a collection context for a user, which may be null, and attaches items
 * to that context.
 */
using System.Security.Claims;
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioCollectionService
{
    Task<ContentStudioCollectionContext?> ResolveAsync(ClaimsPrincipal user, string containerContentItemId);
    Task AttachAsync(ContentItem contentItem, ContentStudioCollectionContext context);
}
