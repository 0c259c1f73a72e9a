using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using Microsoft.AspNetCore.Authorization;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Metadata.Settings;
using OrchardCore.Contents;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed partial class ContentStudioSchemaService
{
    /// <summary>
    /// What the user may do with items of a type: the Orchard content permissions for that type (own items
    /// count for <paramref name="userId"/>), creating only for creatable types, and nothing at all on menus
    /// or taxonomies without ManageMenu or ManageTaxonomies.
    /// </summary>
    private async Task<TypeCapabilities> GetCapabilitiesAsync(ClaimsPrincipal user, string? userId, ContentTypeDefinition definition)
    {
        // The global ManageMenu or ManageTaxonomies permission is checked first. Without it, every
        // capability is false even when the per-type content permissions would allow more.
        if ((ContentStudioContentTypeClassification.IsMenuContent(definition) &&
                !await _authorizationService.AuthorizeAsync(user, global::OrchardCore.Menu.Permissions.ManageMenu)) ||
            (ContentStudioContentTypeClassification.IsTaxonomyContent(definition) &&
                !await _authorizationService.AuthorizeAsync(user, global::OrchardCore.Taxonomies.Permissions.ManageTaxonomies)))
        {
            return new TypeCapabilities(false, false, false, false, false, false);
        }

        // Edit is resolved once because CanCreate also depends on it. Creating needs both edit
        // permission and a creatable type.
        var canEdit = await _authorizationService.AuthorizeContentTypeAsync(user, CommonPermissions.EditContent, definition, userId);
        return new TypeCapabilities(
            CanList: await _authorizationService.AuthorizeContentTypeAsync(user, CommonPermissions.ListContent, definition, userId),
            CanView: await _authorizationService.AuthorizeContentTypeAsync(user, CommonPermissions.ViewContent, definition, userId),
            CanCreate: definition.IsCreatable() && canEdit,
            CanEdit: canEdit,
            CanPublish: await _authorizationService.AuthorizeContentTypeAsync(user, CommonPermissions.PublishContent, definition, userId),
            CanDelete: await _authorizationService.AuthorizeContentTypeAsync(user, CommonPermissions.DeleteContent, definition, userId));
    }
}
