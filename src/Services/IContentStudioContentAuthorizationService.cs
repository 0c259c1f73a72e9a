/*
 * Content authorization checks: a permission on one item, the viewable types among the given
 * definitions, and whether a user may edit a definition's fields in a given scope.
 */
using System.Security.Claims;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Security.Permissions;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioContentAuthorizationService
{
    Task<bool> AuthorizeAsync(ClaimsPrincipal user, Permission permission, ContentItem contentItem);
    Task<ContentStudioViewableContentTypes> GetViewableTypesAsync(ClaimsPrincipal user, IEnumerable<ContentTypeDefinition> definitions);
    Task<bool> CanEditFieldsAsync(ClaimsPrincipal user, ContentTypeDefinition definition, ContentStudioFieldScope scope);
}
