/*
 * Contract for the homepage: checks per user and content type definition whether it may be set,
 * reads its content item id, and sets it.
 */
using System.Security.Claims;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioHomepageService
{
    Task<bool> CanSetHomepageAsync(ClaimsPrincipal user, ContentTypeDefinition definition);
    Task<string> GetHomepageContentItemIdAsync();
    Task SetHomepageAsync(string contentItemId);
}
