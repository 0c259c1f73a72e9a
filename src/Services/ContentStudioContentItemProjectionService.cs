/*
 * Builds the API response for one content item. It runs permission checks for the user against the
 * item, combines them with publish state and whether the type is versionable into a capability
 * set, and adds a quoted revision tag and status from ContentStudioContentItemPolicy. It also
 * flags whether the item is the homepage, unless the caller passes that flag.
 */
using System.Security.Claims;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Contents;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed class ContentStudioContentItemProjectionService(
    IContentDefinitionManager contentDefinitionManager,
    IContentManager contentManager,
    IContentStudioContentAuthorizationService contentAuthorizationService,
    IContentStudioHomepageService homepageService) : IContentStudioContentItemProjectionService
{
    public async Task<ContentItemResponse> CreateResponseAsync(
        ClaimsPrincipal user,
        ContentItem contentItem,
        bool? isHomepageOverride = null)
    {
        var canPublish = await contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.PublishContent, contentItem);
        var canDelete = await contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.DeleteContent, contentItem);
        // Feeds the revision tag, the unpublish capability and the status alike.
        var hasPublishedVersion = await contentManager.HasPublishedVersionAsync(contentItem);
        var versionTag = ContentStudioContentItemPolicy.QuoteVersionTag(
            ContentStudioContentItemPolicy.CreateRevision(contentItem, hasPublishedVersion));
        var versionable = await IsVersionableAsync(contentItem);
        var canView = await contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.ViewContent, contentItem);
        var canEdit = await contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.EditContent, contentItem);
        var typeDefinition = await contentDefinitionManager.GetTypeDefinitionAsync(contentItem.ContentType);
        // When the type definition is missing, setting the homepage is refused without asking the
        // homepage service.
        var canSetHomepage = typeDefinition is not null && await homepageService.CanSetHomepageAsync(user, typeDefinition);
        var homepageContentItemId = await homepageService.GetHomepageContentItemIdAsync();

        // For example, an unpublished draft of an item that also has a published version, seen by
        // a user with publish rights, gets CanPublish and CanUnpublish both true and status
        // "published-with-draft". Discarding a draft needs an unpublished item plus delete rights;
        // history and restore need a versionable type.
        return new ContentItemResponse(
            contentItem,
            new ItemCapabilities(
                CanView: canView,
                CanPreview: await contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.PreviewContent, contentItem),
                CanEdit: canEdit,
                CanPublish: canPublish && !contentItem.Published,
                CanUnpublish: canPublish && hasPublishedVersion,
                CanDelete: canDelete,
                CanClone: await contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.CloneContent, contentItem),
                CanDiscardDraft: !contentItem.Published && canDelete,
                CanViewHistory: versionable && canView,
                CanRestoreVersion: versionable && canEdit,
                CanManageSchedule: canPublish,
                CanSetHomepage: canSetHomepage),
            versionTag,
            ContentStudioContentItemPolicy.GetStatus(contentItem, hasPublishedVersion),
            isHomepageOverride ?? string.Equals(contentItem.ContentItemId, homepageContentItemId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unknown content type counts as not versionable.
    /// </summary>
    public async Task<bool> IsVersionableAsync(ContentItem contentItem)
    {
        var typeDefinition = await contentDefinitionManager.GetTypeDefinitionAsync(contentItem.ContentType);
        return typeDefinition?.IsVersionable() == true;
    }
}
