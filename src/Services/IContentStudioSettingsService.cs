/*
 * Contract for studio settings: a check on whether the user can manage any of them, reading them
 * for a user, updating site settings or a custom section, and calculating a page title.
 */
using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioSettingsService
{
    Task<bool> CanManageAnyAsync(ClaimsPrincipal user);
    Task<StudioSettingsResponse> GetAsync(ClaimsPrincipal user);
    /// <summary>
    /// Both updates take the user, the new data and an expected version tag, and return a mutation
    /// result typed by what they change.
    /// </summary>
    Task<ContentStudioSettingsMutationResult<StudioSiteSettings>> UpdateSiteAsync(ClaimsPrincipal user, UpdateStudioSiteSettingsRequest request, string expectedVersionTag);
    /// <summary>
    /// The section to update is named by the content type, and its new data arrives as a content
    /// item.
    /// </summary>
    Task<ContentStudioSettingsMutationResult<StudioCustomSettingsSection>> UpdateSectionAsync(ClaimsPrincipal user, string contentType, ContentItem requestedContentItem, string expectedVersionTag);
    Task<string> CalculatePageTitleAsync(string title);
}
