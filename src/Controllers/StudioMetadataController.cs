/*
 * Serves the studio's startup metadata through two GET endpoints. The manifest merges the caller's
 * schema, several permission checks, site settings, the extension catalog and fresh antiforgery
 * tokens into one response. The schemas endpoint returns that same per-user schema on its own.
 * Every URL it emits is prefixed with the request's path base through one helper, so links stay
 * inside the current tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using ZenriTra.OrchardCore.ContentStudio.Core.Feedback;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using OrchardCore.Admin;
using OrchardCore.Environment.Shell;
using OrchardCore.Media;
using OrchardCore.Menu;
using OrchardCore.Taxonomies;
using OrchardCore.Settings;
using OrchardCore.Users;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

/// <summary>
/// Both actions require the UseContentStudio policy, and finer rights are resolved per request
/// inside the manifest.
/// </summary>
[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route("api/content-studio/v1")]
public sealed class StudioMetadataController(
    IContentStudioSchemaService schemaService,
    IContentStudioExtensionCatalog extensionCatalog,
    IContentStudioSettingsService settingsService,
    IAntiforgery antiforgery,
    IAuthorizationService authorizationService,
    ShellSettings shellSettings,
    ISiteService siteService,
    IOptions<UserOptions> userOptions,
    IEnumerable<IContentStudioFeedbackSink> feedbackSinks) : ContentStudioApiControllerBase
{
    [HttpGet("manifest")]
    public async Task<ActionResult<StudioManifest>> GetManifest()
    {
        // The schema is built from the current user, so its type list and per-type capabilities
        // differ between callers.
        var schema = await schemaService.BuildAsync(User);
        // Stores the antiforgery cookie on the response and yields the request token that the
        // client must echo in the header named in the manifest.
        var tokens = antiforgery.GetAndStoreTokens(HttpContext);
        var canManageMedia = await authorizationService.AuthorizeAsync(User, MediaPermissions.ManageMedia);
        var canManageTaxonomies = await authorizationService.AuthorizeAsync(User, global::OrchardCore.Taxonomies.Permissions.ManageTaxonomies);
        var canManageMenus = await authorizationService.AuthorizeAsync(User, global::OrchardCore.Menu.Permissions.ManageMenu);
        var canAccessAdmin = await authorizationService.AuthorizeAsync(User, AdminPermissions.AccessAdminPanel);
        var canManageSettings = await settingsService.CanManageAnyAsync(User);
        var site = await siteService.GetSiteSettingsAsync();
        // With an empty path this yields the tenant root, so a path base of /blog gives /blog/.
        var siteUrl = TenantUrl(string.Empty);
        // Sign-out returns the user to the site root, while login returns them to the studio page,
        // and both return targets are URL-escaped into the query string.
        var logout = $"{TenantUrl(userOptions.Value.LogoffPath)}?returnUrl={Uri.EscapeDataString(siteUrl)}";
        var login = $"{TenantUrl(userOptions.Value.LoginPath)}?returnUrl={Uri.EscapeDataString(TenantUrl("content-studio"))}";

        // Listing and creating are allowed globally when at least one schema type grants them.
        // Draft saving is offered only when some feedback sink is registered, and a missing header
        // name falls back to RequestVerificationToken.
        return new StudioManifest(
            ApiVersion: "1.0",
            ContractVersion: 10,
            ProductName: "Content Studio",
            UiCulture: StudioCulture.ResolveUiCulture(HttpContext),
            Tenant: shellSettings.Name,
            Workspace: new StudioWorkspace(
                SiteName: string.IsNullOrWhiteSpace(site.SiteName) ? shellSettings.Name : site.SiteName,
                SiteUrl: siteUrl,
                AdminUrl: TenantUrl("Admin"),
                SignOutUrl: logout,
                LoginUrl: login),
            User: new StudioUser(User.Identity?.Name),
            Capabilities: new GlobalCapabilities(
                CanListContent: schema.Types.Values.Any(type => type.Capabilities.CanList),
                CanCreateContent: schema.Types.Values.Any(type => type.Capabilities.CanCreate),
                CanManageMedia: canManageMedia,
                CanManageTaxonomies: canManageTaxonomies,
                CanManageMenus: canManageMenus,
                CanAccessAdmin: canAccessAdmin,
                CanManageSettings: canManageSettings,
                CanSaveDrafts: feedbackSinks.Any()),
            DefinitionRevision: schema.DefinitionRevision,
            Extensions: extensionCatalog.Extensions
                .Select(extension => new StudioExtension(
                    Id: extension.Id,
                    Version: extension.Version,
                    ContractVersion: extension.ContractVersion,
                    ModuleUrl: TenantUrl(extension.ModuleUrl),
                    StyleUrls: (extension.StyleUrls ?? Array.Empty<string>()).Select(TenantUrl).ToArray()))
                .ToArray(),
            Antiforgery: new StudioAntiforgery(
                HeaderName: tokens.HeaderName ?? "RequestVerificationToken",
                RequestToken: tokens.RequestToken!));
    }

    [HttpGet("schemas")]
    public async Task<ActionResult<SchemaResponse>> GetSchemas()
    {
        var schema = await schemaService.BuildAsync(User);
        // The schema varies by user, so it is marked private and must not be stored by caches.
        Response.Headers.CacheControl = "private, no-store";
        return schema;
    }

    /// <summary>
    /// Trims slashes at the seam so exactly one slash separates the base and the path: base /t1/
    /// with /Admin gives /t1/Admin, and with no path base, Admin gives /Admin.
    /// </summary>
    private string TenantUrl(string path)
    {
        return $"{Request.PathBase.Value?.TrimEnd('/')}/{path.TrimStart('/')}";
    }

    /// <summary>
    /// Maps a catalog descriptor the same way the manifest does, resolving the module and style
    /// URLs under the tenant and treating missing style URLs as an empty list.
    /// </summary>
    private StudioExtension ToStudioExtension(Core.Extensions.ContentStudioExtensionDescriptor extension)
    {
        return new StudioExtension(
            Id: extension.Id,
            Version: extension.Version,
            ContractVersion: extension.ContractVersion,
            ModuleUrl: TenantUrl(extension.ModuleUrl),
            StyleUrls: (extension.StyleUrls ?? Array.Empty<string>()).Select(TenantUrl).ToArray());
    }
}
