/*
 * Reads and updates site-wide settings (site name and time zone) and custom settings sections for
 * the studio API, and renders page titles from the site's title format. Reads show each user only
 * what they may manage. Every returned object carries a version tag hashed from its current
 * values. Updates go through ExecuteSettingsMutationAsync, which holds one distributed lock for
 * all settings changes and saves the YesSql session only when the worker succeeds. Each worker
 * checks permission, requires a version tag, and compares it with a tag recomputed from freshly
 * loaded settings before it validates and writes anything.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Settings;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Html;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Handlers;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.CustomSettings.Services;
using OrchardCore.DisplayManagement.Title;
using OrchardCore.Entities;
using OrchardCore.Environment.Shell;
using OrchardCore.Liquid;
using OrchardCore.Locking;
using OrchardCore.Locking.Distributed;
using OrchardCore.Modules;
using OrchardCore.Settings;
using System.Text.Encodings.Web;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

/// <summary>
/// The YesSql session is shared by every mutation path: failing workers cancel it, and the lock
/// wrapper saves it only after a successful result.
/// </summary>
public sealed class ContentStudioSettingsService(
    IContentDefinitionManager contentDefinitionManager,
    IAuthorizationService authorizationService,
    CustomSettingsService customSettingsService,
    ISiteService siteService,
    ITimeZoneSelectListProvider timeZoneSelectListProvider,
    IShellReleaseManager shellReleaseManager,
    IContentManager contentManager,
    IContentStudioContentMutationService contentMutationService,
    IContentStudioAttachedMediaService attachedMediaService,
    IPageTitleBuilder pageTitleBuilder,
    ILiquidTemplateManager liquidTemplateManager,
    HtmlEncoder htmlEncoder,
    IDistributedLock distributedLock,
    YesSql.ISession session) : IContentStudioSettingsService
{
    /// <summary>
    /// The time to wait for the lock before the caller gets a content_busy conflict.
    /// </summary>
    private static readonly TimeSpan SettingsLockTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The lease length, after which the lock key is freed even if its holder never releases it.
    /// </summary>
    private static readonly TimeSpan SettingsLockExpiration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A submitted array replaces the stored array as a whole, so items left out of a list in a
    /// request are removed rather than kept.
    /// </summary>
    private static readonly JsonMergeSettings UpdateJsonMergeSettings = new()
    {
        MergeArrayHandling = MergeArrayHandling.Replace,
    };
    /// <summary>
    /// Site and section updates use this one key, so any two settings mutations run one at a time,
    /// even when they touch unrelated sections.
    /// </summary>
    private const string SiteSettingsLockKey = "CONTENT_STUDIO_SITE_SETTINGS";

    /// <summary>
    /// Returns true at once for a site manager; otherwise it returns true for the first studio
    /// settings type the user can create, and false when there is none.
    /// </summary>
    public async Task<bool> CanManageAnyAsync(System.Security.Claims.ClaimsPrincipal user)
    {
        if (await CanManageSiteAsync(user))
        {
            return true;
        }

        var settingsDefinitions = await GetStudioSettingsDefinitionsAsync();
        foreach (var definition in settingsDefinitions)
        {
            if (await customSettingsService.CanUserCreateSettingsAsync(definition))
            {
                return true;
            }
        }

        return false;
    }

    public async Task<StudioSettingsResponse> GetAsync(System.Security.Claims.ClaimsPrincipal user)
    {
        var site = await siteService.GetSiteSettingsAsync();
        // A user without the general settings permission gets null site settings but may still
        // receive sections.
        var siteSettings = await CanManageSiteAsync(user)
            ? await CreateSiteSettingsAsync(site)
            : null;

        var sections = new List<StudioCustomSettingsSection>();
        var settingsDefinitions = await GetStudioSettingsDefinitionsAsync();
        foreach (var definition in settingsDefinitions)
        {
            // Sections the user cannot create are left out of the response without an error.
            if (!await customSettingsService.CanUserCreateSettingsAsync(definition))
            {
                continue;
            }

            var contentItem = await customSettingsService.GetSettingsAsync(site, definition);
            // Copies the ContentItemId stored in the site properties onto the loaded item, so the
            // section shows the stored identity.
            RestoreStoredIdentity(site, definition.Name, contentItem);
            sections.Add(CreateSection(definition, contentItem));
        }

        return new StudioSettingsResponse(siteSettings, sections);
    }

    public Task<ContentStudioSettingsMutationResult<StudioSiteSettings>> UpdateSiteAsync(
        System.Security.Claims.ClaimsPrincipal user,
        UpdateStudioSiteSettingsRequest request,
        string? expectedVersionTag)
        => ExecuteSettingsMutationAsync(() => UpdateSiteLockedAsync(user, request, expectedVersionTag));

    private async Task<ContentStudioSettingsMutationResult<StudioSiteSettings>> UpdateSiteLockedAsync(
        System.Security.Claims.ClaimsPrincipal user,
        UpdateStudioSiteSettingsRequest request,
        string? expectedVersionTag)
    {
        // The checks run in this order: permission, tag present, tag current, then input. A stale
        // tag therefore reports a conflict even when the input is also invalid.
        if (!await CanManageSiteAsync(user))
        {
            return Failed<StudioSiteSettings>(ContentStudioSettingsMutationFailure.Forbidden);
        }

        if (string.IsNullOrWhiteSpace(expectedVersionTag))
        {
            return Failed<StudioSiteSettings>(
                ContentStudioSettingsMutationFailure.VersionTagRequired,
                "version_tag_required",
                "A version tag is required.");
        }

        var site = await siteService.LoadSiteSettingsAsync();
        // The tag covers only the name and the time zone, so it changes only when one of those two
        // values changes.
        var currentVersionTag = CreateSiteVersionTag(site);
        if (!string.Equals(expectedVersionTag, currentVersionTag, StringComparison.Ordinal))
        {
            return Failed<StudioSiteSettings>(
                ContentStudioSettingsMutationFailure.VersionConflict,
                "version_conflict",
                "These site settings changed in another session.");
        }

        // A null value becomes an empty string, so a missing or whitespace-only name fails the
        // required check that follows.
        var siteName = request.SiteName?.Trim() ?? string.Empty;
        var timeZoneId = request.TimeZoneId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(siteName))
        {
            return Failed<StudioSiteSettings>(
                ContentStudioSettingsMutationFailure.InvalidRequest,
                "site_name_required",
                "The site needs a name.");
        }

        if (siteName.Length > 256)
        {
            return Failed<StudioSiteSettings>(
                ContentStudioSettingsMutationFailure.InvalidRequest,
                "site_name_too_long",
                "The site name cannot be longer than 256 characters.");
        }

        var timeZones = (await timeZoneSelectListProvider.GetTimeZoneSelectListAsync()).ToArray();
        // An empty time zone is accepted without a lookup. Any other value must match a key
        // exactly with ordinal comparison, so "utc" does not match "UTC".
        if (!string.IsNullOrEmpty(timeZoneId) &&
            !timeZones.Any(item => string.Equals(item.Key, timeZoneId, StringComparison.Ordinal)))
        {
            return Failed<StudioSiteSettings>(
                ContentStudioSettingsMutationFailure.InvalidRequest,
                "time_zone_invalid",
                "Choose a time zone from the available list.");
        }

        // This is computed before the assignments, because afterwards the two sides would always
        // be equal.
        var changed = !string.Equals(site.SiteName, siteName, StringComparison.Ordinal) ||
                      !string.Equals(site.TimeZoneId, timeZoneId, StringComparison.Ordinal);
        site.SiteName = siteName;
        site.TimeZoneId = timeZoneId;
        await siteService.UpdateSiteSettingsAsync(site);
        if (changed)
        {
            // The shell is released only when a value actually changed, so saving identical values
            // does not trigger a release.
            shellReleaseManager.RequestRelease();
        }

        // The response carries a tag computed from the new values, which the client must send with
        // its next update.
        var settings = await CreateSiteSettingsAsync(site);
        return new ContentStudioSettingsMutationResult<StudioSiteSettings>(
            settings,
            ContentStudioSettingsMutationFailure.None);
    }

    public Task<ContentStudioSettingsMutationResult<StudioCustomSettingsSection>> UpdateSectionAsync(
        System.Security.Claims.ClaimsPrincipal user,
        string contentType,
        ContentItem requestedContentItem,
        string? expectedVersionTag)
        => ExecuteSettingsMutationAsync(() => UpdateSectionLockedAsync(user, contentType, requestedContentItem, expectedVersionTag));

    private async Task<ContentStudioSettingsMutationResult<StudioCustomSettingsSection>> UpdateSectionLockedAsync(
        System.Security.Claims.ClaimsPrincipal user,
        string contentType,
        ContentItem requestedContentItem,
        string? expectedVersionTag)
    {
        var definition = await contentDefinitionManager.GetTypeDefinitionAsync(contentType);
        // An unknown type and a type that is not a studio settings type both give NotFound.
        if (definition is null || !ContentStudioContentTypeClassification.IsContentStudioSettings(definition))
        {
            return Failed<StudioCustomSettingsSection>(ContentStudioSettingsMutationFailure.NotFound);
        }

        if (!await customSettingsService.CanUserCreateSettingsAsync(definition))
        {
            return Failed<StudioCustomSettingsSection>(ContentStudioSettingsMutationFailure.Forbidden);
        }

        // The submitted item must name the same type as the request, so an update cannot store
        // content under another type's key.
        if (!string.Equals(requestedContentItem.ContentType, contentType, StringComparison.Ordinal))
        {
            return Failed<StudioCustomSettingsSection>(
                ContentStudioSettingsMutationFailure.InvalidRequest,
                "content_type_mismatch",
                "The settings content type cannot be changed.");
        }

        if (string.IsNullOrWhiteSpace(expectedVersionTag))
        {
            return Failed<StudioCustomSettingsSection>(
                ContentStudioSettingsMutationFailure.VersionTagRequired,
                "version_tag_required",
                "A version tag is required.");
        }

        var site = await siteService.LoadSiteSettingsAsync();
        // The comparison uses settings loaded for update, not the cached copy that GetAsync reads.
        var authoritativeContentItem = await customSettingsService.GetSettingsAsync(site, definition);
        RestoreStoredIdentity(site, definition.Name, authoritativeContentItem);

        // This tag hashes the type name and the whole serialized content, so a change to any field
        // makes an older tag stale.
        var currentVersionTag = CreateSectionVersionTag(authoritativeContentItem);
        if (!string.Equals(expectedVersionTag, currentVersionTag, StringComparison.Ordinal))
        {
            return Failed<StudioCustomSettingsSection>(
                ContentStudioSettingsMutationFailure.VersionConflict,
                "version_conflict",
                "These settings changed in another session.");
        }

        // The merge works on a clone, so the stored item stays unchanged for PrepareAsync and
        // FinalizeAsync to compare against. Fields missing from the request keep their stored
        // values, and arrays are replaced as a whole.
        var contentItem = authoritativeContentItem.Clone();
        contentItem.Merge(((JsonObject)requestedContentItem.Content), UpdateJsonMergeSettings);
        var preparedMutation = await contentMutationService.PrepareAsync(
            contentItem,
            authoritativeContentItem,
            definition,
            user);
        if (!preparedMutation.Succeeded)
        {
            // Cancelling discards whatever the session tracked during preparation. The failed
            // result also stops the lock wrapper from saving.
            await session.CancelAsync();
            return new ContentStudioSettingsMutationResult<StudioCustomSettingsSection>(
                null,
                preparedMutation.Forbidden
                    ? ContentStudioSettingsMutationFailure.Forbidden
                    : ContentStudioSettingsMutationFailure.Mutation,
                preparedMutation.Code,
                preparedMutation.Detail,
                preparedMutation.Validation);
        }

        // Validation runs on the merged item after preparation, so it sees the values that would
        // be stored.
        var validation = await contentManager.ValidateAsync(contentItem);
        if (!validation.Succeeded)
        {
            await session.CancelAsync();
            return new ContentStudioSettingsMutationResult<StudioCustomSettingsSection>(
                null,
                ContentStudioSettingsMutationFailure.Validation,
                "content_validation_failed",
                "One or more settings values are invalid.",
                validation);
        }

        // Attached media is finalized only after preparation and validation have both passed.
        var attachedMedia = await attachedMediaService.FinalizeAsync(
            contentItem,
            definition,
            authoritativeContentItem);
        if (!attachedMedia.Succeeded)
        {
            await session.CancelAsync();
            return Failed<StudioCustomSettingsSection>(
                ContentStudioSettingsMutationFailure.Mutation,
                attachedMedia.Code,
                attachedMedia.Detail);
        }

        // The section is stored under a site property named by its content type, replacing the
        // previous entry.
        site.Properties[contentType] = JObject.FromObject(contentItem);
        await siteService.UpdateSiteSettingsAsync(site);

        var section = CreateSection(definition, contentItem);
        return new ContentStudioSettingsMutationResult<StudioCustomSettingsSection>(
            section,
            ContentStudioSettingsMutationFailure.None);
    }

    private async Task<ContentStudioSettingsMutationResult<T>> ExecuteSettingsMutationAsync<T>(
        Func<Task<ContentStudioSettingsMutationResult<T>>> mutateAsync)
        where T : class
    {
        // The worker never runs without the lock. If it cannot be acquired within the timeout, the
        // result is a Conflict failure.
        var (locker, locked) = await distributedLock.TryAcquireLockAsync(
            SiteSettingsLockKey,
            SettingsLockTimeout,
            SettingsLockExpiration);
        if (!locked)
        {
            return Failed<T>(
                ContentStudioSettingsMutationFailure.Conflict,
                "content_busy",
                "Another settings change is in progress. Try again shortly.");
        }

        // Disposing the locker releases the lock even if the worker throws.
        await using (locker)
        {
            var result = await mutateAsync();
            // Failed results are returned without saving, so nothing pending in the session is
            // committed.
            if (result.Succeeded)
            {
                await session.SaveChangesAsync();
            }

            return result;
        }
    }

    /// <summary>
    /// Produces a plain-text title. The input is trimmed and cut to 256 characters, then
    /// HTML-encoded as segment "0". The site's page title format is rendered when one is set;
    /// otherwise the builder's default title is used. The output is written out and HTML-decoded.
    /// For example, "  A &amp; B  " is encoded to "A &amp;amp; B" and comes back as "A &amp; B"
    /// when no format is set.
    /// </summary>
    public async Task<string> CalculatePageTitleAsync(string title)
    {
        title = (title ?? string.Empty).Trim();
        if (title.Length > 256)
        {
            title = title[..256];
        }

        // Clearing the builder here and again in finally means no segments from earlier calls, or
        // from this one, are left on the builder.
        pageTitleBuilder.Clear();
        pageTitleBuilder.AddSegment(new HtmlString(htmlEncoder.Encode(title)), "0");

        try
        {
            var siteSettings = await siteService.GetSiteSettingsAsync();
            var pageTitleHtml = string.IsNullOrWhiteSpace(siteSettings.PageTitleFormat)
                ? pageTitleBuilder.GenerateTitle()
                : await liquidTemplateManager.RenderHtmlContentAsync(
                    siteSettings.PageTitleFormat,
                    htmlEncoder);

            using var writer = new StringWriter();
            pageTitleHtml.WriteTo(writer, htmlEncoder);
            return System.Net.WebUtility.HtmlDecode(writer.ToString());
        }
        finally
        {
            pageTitleBuilder.Clear();
        }
    }

    /// <summary>
    /// Site management means authorization for group settings with the resource "general".
    /// </summary>
    private Task<bool> CanManageSiteAsync(System.Security.Claims.ClaimsPrincipal user)
        => authorizationService.AuthorizeAsync(
            user,
            SettingsPermissions.ManageGroupSettings,
            (object)"general");

    /// <summary>
    /// Keeps only studio settings types, ordered by display name without regard to case, so reads
    /// list sections in a stable order.
    /// </summary>
    private async Task<ContentTypeDefinition[]> GetStudioSettingsDefinitionsAsync()
    {
        var definitions = await contentDefinitionManager.ListTypeDefinitionsAsync();
        return definitions
            .Where(ContentStudioContentTypeClassification.IsContentStudioSettings)
            .OrderBy(definition => definition.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Includes the full time zone list so the client can offer valid choices, and a tag matching
    /// the values returned.
    /// </summary>
    private async Task<StudioSiteSettings> CreateSiteSettingsAsync(ISite site)
    {
        var timeZones = (await timeZoneSelectListProvider.GetTimeZoneSelectListAsync())
            .Select(item => new StudioTimeZone(item.Key, item.Value))
            .ToArray();

        return new StudioSiteSettings(
            site.SiteName ?? string.Empty,
            site.TimeZoneId ?? string.Empty,
            timeZones,
            CreateSiteVersionTag(site));
    }

    private static StudioCustomSettingsSection CreateSection(
        ContentTypeDefinition definition,
        ContentItem contentItem)
    {
        return new StudioCustomSettingsSection(
            definition.Name,
            definition.DisplayName,
            NullIfEmpty(definition.GetDescription()),
            contentItem,
            CreateSectionVersionTag(contentItem));
    }

    /// <summary>
    /// For example, the name "Shop" with an empty time zone gives the source "Shop|".
    /// </summary>
    private static string CreateSiteVersionTag(ISite site)
        => CreateVersionTag($"{site.SiteName}|{site.TimeZoneId}");

    private static string CreateSectionVersionTag(ContentItem contentItem)
        => CreateVersionTag($"{contentItem.ContentType}|{((JsonObject)contentItem.Content).ToJsonString()}");

    /// <summary>
    /// Leaves the item unchanged when the type has no stored object, or when its ContentItemId is
    /// missing, not a string, or blank.
    /// </summary>
    private static void RestoreStoredIdentity(
        ISite site,
        string contentType,
        ContentItem contentItem)
    {
        if (site.Properties[contentType] is not JsonObject properties ||
            properties["ContentItemId"] is not JsonValue contentItemIdValue ||
            !contentItemIdValue.TryGetValue<string>(out var contentItemId) ||
            string.IsNullOrWhiteSpace(contentItemId))
        {
            return;
        }

        contentItem.ContentItemId = contentItemId;
    }

    /// <summary>
    /// The UTF-8 bytes are hashed with SHA-256, giving 32 bytes or 64 lowercase hex characters. The
    /// first 24 characters (96 bits) are kept and passed to QuoteVersionTag.
    /// </summary>
    private static string CreateVersionTag(string source)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return ContentStudioContentItemPolicy.QuoteVersionTag(
            Convert.ToHexStringLower(bytes)[..24]);
    }

    /// <summary>
    /// Descriptions that are empty or whitespace only become null.
    /// </summary>
    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Builds a failed result with no value and no validation details; only the failure kind and
    /// the optional code and detail are set.
    /// </summary>
    private static ContentStudioSettingsMutationResult<T> Failed<T>(
        ContentStudioSettingsMutationFailure failure,
        string? code = null,
        string? detail = null)
        where T : class
        => new(null, failure, code, detail);
}
