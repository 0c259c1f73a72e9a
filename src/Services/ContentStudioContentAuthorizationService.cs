/*
 * Adds menu and taxonomy management rules on top of Orchard's standard content permissions. A type
 * classified as menu content also needs ManageMenu, and a type classified as taxonomy content also
 * needs ManageTaxonomies. These checks run before the regular content permission is tested. When a
 * content item is available, the extra checks are made against that item; otherwise they are made
 * without a resource. The same gate filters which types a user may list and view.
 */
using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using Microsoft.AspNetCore.Authorization;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Contents;
using OrchardCore.Security.Permissions;
using MenuPermissions = OrchardCore.Menu.Permissions;
using TaxonomyPermissions = OrchardCore.Taxonomies.Permissions;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed class ContentStudioContentAuthorizationService : IContentStudioContentAuthorizationService
{
    private readonly IContentDefinitionManager _contentDefinitionManager;
    private readonly IAuthorizationService _authorizationService;

    public ContentStudioContentAuthorizationService(
        IContentDefinitionManager contentDefinitionManager,
        IAuthorizationService authorizationService)
    {
        _contentDefinitionManager = contentDefinitionManager;
        _authorizationService = authorizationService;
    }

    /// <summary>
    /// A missing type definition denies access. The regular permission is only tested after the
    /// menu and taxonomy checks pass.
    /// </summary>
    public async Task<bool> AuthorizeAsync(ClaimsPrincipal user, Permission permission, ContentItem contentItem)
    {
        var definition = await _contentDefinitionManager.GetTypeDefinitionAsync(contentItem.ContentType);
        if (definition == null || !await CanManageSpecialContentAsync(user, definition, contentItem))
        {
            return false;
        }

        return await _authorizationService.AuthorizeAsync(user, permission, contentItem);
    }

    /// <summary>
    /// Puts each type in at most one list. A type must pass the special checks and ListContent
    /// (tested with the user's id as owner). It then goes into viewableTypes if ViewContent passes
    /// with no owner, or into the owned list if ViewContent passes only as owner. A user without a
    /// NameIdentifier claim never gets owned-only types.
    /// </summary>
    public async Task<ContentStudioViewableContentTypes> GetViewableTypesAsync(ClaimsPrincipal user, IEnumerable<ContentTypeDefinition> definitions)
    {
        var userIdentifier = user.FindFirstValue(ClaimTypes.NameIdentifier);
        var viewableTypes = new List<string>();
        var ownedViewableTypes = new List<string>();

        foreach (var definition in definitions)
        {
            if (!await CanManageSpecialContentAsync(user, definition))
            {
                continue;
            }

            if (!await _authorizationService.AuthorizeContentTypeAsync(user, CommonPermissions.ListContent, definition, userIdentifier))
            {
                continue;
            }

            if (await _authorizationService.AuthorizeContentTypeAsync(user, CommonPermissions.ViewContent, definition, null))
            {
                viewableTypes.Add(definition.Name);
                continue;
            }

            if (userIdentifier != null && await _authorizationService.AuthorizeContentTypeAsync(user, CommonPermissions.ViewContent, definition, userIdentifier))
            {
                ownedViewableTypes.Add(definition.Name);
            }
        }

        return new ContentStudioViewableContentTypes(viewableTypes, ownedViewableTypes);
    }

    /// <summary>
    /// The result depends only on the menu and taxonomy checks for the definition.
    /// </summary>
    public async Task<bool> CanEditFieldsAsync(ClaimsPrincipal user, ContentTypeDefinition definition, ContentStudioFieldScope scope)
    {
        return await CanManageSpecialContentAsync(user, definition);
    }

    /// <summary>
    /// A type that is both menu and taxonomy content needs both permissions, and a type that is
    /// neither always passes.
    /// </summary>
    private async Task<bool> CanManageSpecialContentAsync(ClaimsPrincipal user, ContentTypeDefinition definition, ContentItem? contentItem = null)
    {
        if (ContentStudioContentTypeClassification.IsMenuContent(definition) &&
            !await AuthorizeSpecialAsync(user, MenuPermissions.ManageMenu, contentItem))
        {
            return false;
        }

        return !ContentStudioContentTypeClassification.IsTaxonomyContent(definition) ||
            await AuthorizeSpecialAsync(user, TaxonomyPermissions.ManageTaxonomies, contentItem);
    }

    /// <summary>
    /// Passing the item as the resource lets resource-based authorization handlers judge that
    /// specific item.
    /// </summary>
    private Task<bool> AuthorizeSpecialAsync(ClaimsPrincipal user, Permission permission, ContentItem? contentItem)
    {
        return contentItem == null
            ? _authorizationService.AuthorizeAsync(user, permission)
            : _authorizationService.AuthorizeAsync(user, permission, contentItem);
    }
}
