/*
 * Immutable records that make up the Content Studio manifest: versions, culture, tenant, workspace
 * URLs, user, capabilities, definition revision, extensions and antiforgery settings.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record StudioManifest(
    string ApiVersion,
    int ContractVersion,
    string ProductName,
    string UiCulture,
    string Tenant,
    StudioWorkspace Workspace,
    StudioUser User,
    GlobalCapabilities Capabilities,
    string DefinitionRevision,
    IReadOnlyList<StudioExtension> Extensions,
    StudioAntiforgery Antiforgery);

public sealed record StudioWorkspace(
    string SiteName,
    string? SiteUrl,
    string AdminUrl,
    string SignOutUrl,
    string LoginUrl);

public sealed record StudioExtension(
    string Id,
    string Version,
    int ContractVersion,
    string ModuleUrl,
    IReadOnlyList<string> StyleUrls);

public sealed record StudioUser(
    string Name);

/// <summary>
/// RequestToken is nullable, so a manifest can name the header without carrying a token.
/// </summary>
public sealed record StudioAntiforgery(
    string HeaderName,
    string? RequestToken);
