/*
 * Shapes the settings response as JSON with explicit camelCase property names. It holds optional
 * site settings (name, time zone and time zone choices) and a list of custom settings sections,
 * each with its content item. The site settings and every section each carry their own version
 * tag.
 */
using System.Text.Json.Serialization;
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

/// <summary>
/// Site is nullable, so a response can carry sections alone.
/// </summary>
public sealed record StudioSettingsResponse(
    [property: JsonPropertyName("site")] StudioSiteSettings? Site,
    [property: JsonPropertyName("sections")] IReadOnlyList<StudioCustomSettingsSection> Sections);

public sealed record StudioSiteSettings(
    [property: JsonPropertyName("siteName")] string SiteName,
    [property: JsonPropertyName("timeZoneId")] string TimeZoneId,
    [property: JsonPropertyName("timeZones")] IReadOnlyList<StudioTimeZone> TimeZones,
    [property: JsonPropertyName("versionTag")] string VersionTag);

public sealed record StudioTimeZone(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// Each section carries its own version tag, so sections can be checked one by one.
/// </summary>
public sealed record StudioCustomSettingsSection(
    [property: JsonPropertyName("contentType")] string ContentType,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("contentItem")] ContentItem ContentItem,
    [property: JsonPropertyName("versionTag")] string VersionTag);
