// Stand-in for Orchard Core's site settings (OrchardCore.Settings): the site read from configuration "OrchardCore:Site" and kept in memory for the app.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using OrchardCore.Entities;

namespace OrchardCore.Settings;

/// <summary>
/// Orchard Core's ISite carries many more settings, such as BaseUrl and PageSize. This stub keeps
/// only these four and the entity's Properties.
/// </summary>
public interface ISite : IEntity
{
    string SiteName { get; set; }

    string TimeZoneId { get; set; }

    string PageTitleFormat { get; set; }

    RouteValueDictionary? HomeRoute { get; set; }
}

public interface ISiteService
{
    Task<ISite> GetSiteSettingsAsync();

    Task<ISite> LoadSiteSettingsAsync();

    Task UpdateSiteSettingsAsync(ISite site);
}

internal sealed class SiteSettings : ISite
{
    public string SiteName { get; set; } = string.Empty;

    public string TimeZoneId { get; set; } = string.Empty;

    public string PageTitleFormat { get; set; } = string.Empty;

    public RouteValueDictionary? HomeRoute { get; set; }

    public JsonObject Properties { get; init; } = [];

    public SiteSettings Copy() => new()
    {
        SiteName = SiteName,
        TimeZoneId = TimeZoneId,
        PageTitleFormat = PageTitleFormat,
        HomeRoute = HomeRoute is null ? null : new RouteValueDictionary(HomeRoute),
        Properties = (JsonObject)Properties.DeepClone(),
    };
}

/// <summary>Get answers the stored site; Load answers a copy to change and pass to Update, which stores it.</summary>
internal sealed class SiteService : ISiteService
{
    private SiteSettings _site;

    public SiteService(IConfiguration configuration)
    {
        var section = configuration.GetSection("OrchardCore:Site");
        var homeRoute = section.GetSection("HomeRoute").GetChildren().ToArray();
        _site = new SiteSettings
        {
            SiteName = section["SiteName"] ?? string.Empty,
            TimeZoneId = section["TimeZoneId"] ?? string.Empty,
            PageTitleFormat = section["PageTitleFormat"] ?? string.Empty,
            HomeRoute = homeRoute.Length == 0 ? null : new RouteValueDictionary(homeRoute.ToDictionary(entry => entry.Key, entry => (object?)entry.Value)),
        };
    }

    public Task<ISite> GetSiteSettingsAsync() => Task.FromResult<ISite>(Volatile.Read(ref _site));

    public Task<ISite> LoadSiteSettingsAsync() => Task.FromResult<ISite>(Volatile.Read(ref _site).Copy());

    public Task UpdateSiteSettingsAsync(ISite site)
    {
        Volatile.Write(ref _site, ((SiteSettings)site).Copy());
        return Task.CompletedTask;
    }
}
