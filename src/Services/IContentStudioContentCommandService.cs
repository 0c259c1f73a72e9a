/*
 * Content item commands run for a user, each returning a ContentStudioContentCommandResult. Every
 * command on an existing item except clone takes an optional expected version tag; create and
 * clone take none. Restore also names the version id to bring back.
 */
using System.Security.Claims;
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioContentCommandService
{
    /// <summary>
    /// Create takes only the requested item, since there is no existing version to compare against.
    /// </summary>
    Task<ContentStudioContentCommandResult> CreateAsync(ClaimsPrincipal user, ContentItem requested);
    Task<ContentStudioContentCommandResult> UpdateAsync(ClaimsPrincipal user, string contentItemId, ContentItem requested, string? expectedVersionTag);
    Task<ContentStudioContentCommandResult> PublishAsync(ClaimsPrincipal user, string contentItemId, string? expectedVersionTag);
    Task<ContentStudioContentCommandResult> UnpublishAsync(ClaimsPrincipal user, string contentItemId, string? expectedVersionTag);
    Task<ContentStudioContentCommandResult> DiscardDraftAsync(ClaimsPrincipal user, string contentItemId, string? expectedVersionTag);
    Task<ContentStudioContentCommandResult> CloneAsync(ClaimsPrincipal user, string contentItemId);
    Task<ContentStudioContentCommandResult> DeleteAsync(ClaimsPrincipal user, string contentItemId, string? expectedVersionTag);
    Task<ContentStudioContentCommandResult> RestoreAsync(ClaimsPrincipal user, string contentItemId, string contentItemVersionId, string? expectedVersionTag);
}
