namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

/// <summary>
/// Represents the request payload used to update the tenant (Sites page) settings exposed by Content Studio.
/// </summary>
public sealed record UpdateStudioSiteSettingsRequest(string? SiteName, string? TimeZoneId);
