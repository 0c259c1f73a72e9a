/*
 * Serves the Content Studio settings API: a settings read, two settings updates and a page-title
 * calculation, each delegating to the settings service with the current user. The update endpoints
 * pass the first If-Match header value through as the version tag. They hand the service's
 * mutation result to SettingsResult, which turns success into JSON and each failure kind into an
 * HTTP status. Successful reads and writes are marked private and no-store.
 */
using System.Text.Encodings.Web;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.ContentManagement.Handlers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using OrchardCore.Json;
using OrchardCore.ResourceManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route("api/content-studio/v1")]
public sealed class SiteSettingsController : ContentStudioApiControllerBase
{
    private readonly IContentStudioSettingsService settingsService;
    /// <summary>
    /// Used instead of the MVC JSON defaults for the settings read and for section updates.
    /// </summary>
    private readonly IOptions<DocumentJsonSerializerOptions> documentJsonOptions;

    public SiteSettingsController(
        IContentStudioSettingsService settingsService,
        IOptions<DocumentJsonSerializerOptions> documentJsonOptions)
    {
        this.settingsService = settingsService;
        this.documentJsonOptions = documentJsonOptions;
    }

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings()
    {
        // Reads are gated here before anything is loaded, whereas the update endpoints rely on the
        // service returning a Forbidden failure.
        if (!await settingsService.CanManageAnyAsync(User))
        {
            return Forbid();
        }

        Response.Headers.CacheControl = "private, no-store";
        return new JsonResult(
            await settingsService.GetAsync(User),
            documentJsonOptions.Value.SerializerOptions);
    }

    [HttpPut("settings/site")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateSiteSettings([FromBody] UpdateStudioSiteSettingsRequest request)
    {
        // FirstOrDefault yields null when If-Match is absent; the service decides whether that is
        // a VersionTagRequired failure, which SettingsResult maps to 428.
        var result = await settingsService.UpdateSiteAsync(
            User,
            request,
            Request.Headers[HeaderNames.IfMatch].FirstOrDefault());

        return SettingsResult(result);
    }

    [HttpPut("settings/sections/{contentType}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateSection(string contentType, [FromBody] SaveContentItemRequest request)
    {
        var result = await settingsService.UpdateSectionAsync(
            User,
            contentType,
            request.ContentItem,
            Request.Headers[HeaderNames.IfMatch].FirstOrDefault());

        // The returned value holds a content item, so it is written with the document serializer
        // options.
        return SettingsResult(result, useDocumentJsonOptions: true);
    }

    [HttpPost("page-title")]
    [ValidateAntiForgeryToken]
    public async Task<ActionResult<CalculatePageTitleResponse>> CalculatePageTitle(
        [FromBody] CalculatePageTitleRequest request)
    {
        // No check beyond the controller's policy happens here; the title comes straight from the
        // service.
        var title = await settingsService.CalculatePageTitleAsync(request.Title);
        return new CalculatePageTitleResponse(title);
    }

    private IActionResult SettingsResult<T>(
        ContentStudioSettingsMutationResult<T> result, bool useDocumentJsonOptions = false) where T : class
    {
        // Checks run in a fixed order: success, then validation errors, then the failure kind, so
        // a failed validation wins over any Failure value also set.
        if (result.Succeeded)
        {
            Response.Headers.CacheControl = "private, no-store";
            return useDocumentJsonOptions
                ? new JsonResult(result.Value, documentJsonOptions.Value.SerializerOptions)
                : Json(result.Value);
        }

        if (result.Validation is { Succeeded: false })
        {
            return ValidationProblem(result.Validation);
        }

        // Each failure kind maps to one status, and the service's Code replaces the default code
        // when present. For example, VersionConflict with a null Code gives 412 with code
        // version_conflict, and any unlisted failure value falls through to 422.
        return result.Failure switch
        {
            ContentStudioSettingsMutationFailure.Forbidden => Forbid(),
            ContentStudioSettingsMutationFailure.NotFound => NotFound(),
            ContentStudioSettingsMutationFailure.VersionTagRequired => StudioProblem(
                StatusCodes.Status428PreconditionRequired,
                "A version tag is required",
                result.Code ?? "version_tag_required",
                result.Detail),
            ContentStudioSettingsMutationFailure.VersionConflict => StudioProblem(
                StatusCodes.Status412PreconditionFailed,
                "These settings changed in another session",
                result.Code ?? "version_conflict",
                result.Detail),
            ContentStudioSettingsMutationFailure.Conflict => StudioProblem(
                StatusCodes.Status409Conflict,
                "These settings are busy",
                result.Code ?? "content_busy",
                result.Detail),
            _ => StudioProblem(
                StatusCodes.Status422UnprocessableEntity,
                "The settings could not be saved",
                result.Code ?? "settings_validation_failed",
                result.Detail)
        };
    }
}
