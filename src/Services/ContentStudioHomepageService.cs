/*
 * Decides whether a user may make a content item the site homepage, reads the current homepage
 * item id from the site's home route, and rewrites that route to point at a new item. The type's
 * AutoroutePart settings must enable the homepage option before the permission is checked at all.
 * Reading and writing use the same route keys from AutorouteOptions, so the keys SetHomepageAsync
 * removes are the ones GetHomepageContentItemIdAsync would otherwise prefer.
 */
using System.Text.Json.Nodes;

using OrchardCore.Autoroute;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Routing;
using OrchardCore.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

using System.Security.Claims;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed class ContentStudioHomepageService : IContentStudioHomepageService
{
    private readonly IAuthorizationService _authorizationService;
    private readonly ISiteService _siteService;
    private readonly IOptions<AutorouteOptions> _autorouteOptions;

    public ContentStudioHomepageService(
        IAuthorizationService authorizationService,
        ISiteService siteService,
        IOptions<AutorouteOptions> autorouteOptions)
    {
        _authorizationService = authorizationService;
        _siteService = siteService;
        _autorouteOptions = autorouteOptions;
    }

    public Task<bool> CanSetHomepageAsync(ClaimsPrincipal user, ContentTypeDefinition definition)
    {
        if (!ShowsHomepageOption(definition))
        {
            return Task.FromResult(false);
        }

        return _authorizationService.AuthorizeAsync(user, AutoroutePermissions.SetHomepage);
    }

    public async Task<string?> GetHomepageContentItemIdAsync()
    {
        var homeRoute = (await _siteService.GetSiteSettingsAsync()).HomeRoute;
        if (homeRoute is null)
        {
            return null;
        }

        // The contained item id key is checked before the plain content item id key, so a route
        // holding both resolves to the contained id.
        if (homeRoute.TryGetValue(_autorouteOptions.Value.ContainedContentItemIdKey, out var containedContentItemId))
        {
            return containedContentItemId?.ToString();
        }

        return homeRoute.TryGetValue(_autorouteOptions.Value.ContentItemIdKey, out var contentItemId)
            ? contentItemId?.ToString()
            : null;
    }

    public async Task SetHomepageAsync(string contentItemId)
    {
        var settings = await _siteService.LoadSiteSettingsAsync();
        // Global route values are copied in first, so the item id written below wins even if a
        // global value shares its key.
        settings.HomeRoute ??= new RouteValueDictionary();
        foreach (var route in _autorouteOptions.Value.GlobalRouteValues)
        {
            settings.HomeRoute[route.Key] = route.Value;
        }

        settings.HomeRoute[_autorouteOptions.Value.ContentItemIdKey] = contentItemId;
        // Removing the contained id and JSON path keys stops an earlier contained-item homepage
        // from taking precedence over the new id when the route is read back.
        settings.HomeRoute.Remove(_autorouteOptions.Value.ContainedContentItemIdKey);
        settings.HomeRoute.Remove(_autorouteOptions.Value.JsonPathKey);
        await _siteService.UpdateSiteSettingsAsync(settings);
    }

    private static bool ShowsHomepageOption(ContentTypeDefinition definition)
    {
        var part = definition.Parts.FirstOrDefault(candidate =>
            string.Equals(candidate.PartDefinition.Name, "AutoroutePart", StringComparison.Ordinal));
        // The setting is compared through its text, so a JSON true gives "true" and parses. A
        // missing AutoroutePart, missing settings or a value like "yes" all give false.
        var setting = part?.Settings["AutoroutePartSettings"]?["ShowHomepageOption"];
        return setting is not null && bool.TryParse(setting.ToString(), out var show) && show;
    }
}
