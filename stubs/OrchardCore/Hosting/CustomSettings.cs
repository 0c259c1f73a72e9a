// Stand-in for Orchard Core's custom settings (OrchardCore.CustomSettings.Services): each custom settings type's content item is kept in the site's Properties under the type name.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Security.Permissions;
using OrchardCore.Settings;

namespace OrchardCore.CustomSettings.Services;

public class CustomSettingsService(
    IContentManager contentManager,
    IAuthorizationService authorizationService,
    IHttpContextAccessor httpContextAccessor)
{
    /// <summary>Whether the current user holds "ManageCustomSettings_{type}" for this settings type.</summary>
    public Task<bool> CanUserCreateSettingsAsync(ContentTypeDefinition settingsType)
    {
        var user = httpContextAccessor.HttpContext?.User;
        return user is null
            ? Task.FromResult(false)
            : authorizationService.AuthorizeAsync(user, new Permission($"ManageCustomSettings_{settingsType.Name}", $"Manage {settingsType.Name} settings"));
    }

    /// <summary>The settings item stored in the site, or a new item of that type.</summary>
    public async Task<ContentItem> GetSettingsAsync(ISite site, ContentTypeDefinition settingsType)
    {
        if (site.Properties[settingsType.Name] is JsonObject stored)
        {
            return stored.Deserialize<ContentItem>()!;
        }

        return await contentManager.NewAsync(settingsType.Name);
    }
}
