// Stand-in for Orchard Core's authorization extensions (OrchardCore.Security, in Microsoft.AspNetCore.Authorization): check one Permission and answer true or false.
using System.Security.Claims;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Security;
using OrchardCore.Security.Permissions;

namespace Microsoft.AspNetCore.Authorization;

public static class AuthorizationServiceExtensions
{
    public static Task<bool> AuthorizeAsync(this IAuthorizationService service, ClaimsPrincipal user, Permission permission)
        => service.AuthorizeAsync(user, permission, (object?)null);

    public static async Task<bool> AuthorizeAsync(this IAuthorizationService service, ClaimsPrincipal user, Permission permission, object? resource)
        => (await service.AuthorizeAsync(user, resource, new PermissionRequirement(permission))).Succeeded;

    /// <summary>Checks a permission for a content type (and owner); the stand-in checks the same permission name.</summary>
    public static Task<bool> AuthorizeContentTypeAsync(this IAuthorizationService service, ClaimsPrincipal user, Permission permission, ContentTypeDefinition contentTypeDefinition, string? owner)
        => service.AuthorizeAsync(user, permission, contentTypeDefinition);
}
