/*
 * Serves a JSON API for previewing content items, including edits that have not been saved. A GET
 * returns the built-in preview URL for a stored item once the caller passes a preview-permission
 * check. A POST takes the edited item and builds a preview copy, either from a clone of the latest
 * stored version or from a new item of the requested type. It merges the posted JSON over that
 * copy, runs mutation preparation and validation, and stores the result in the preview cache with
 * the caller's user id. A GET with the returned token checks the caller and permission again,
 * places the draft in the content manager session, and either hands off to the draft's stored
 * preview path or renders its Detail display through the shared preview view.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Text.Json.Settings;
using ZenriTra.OrchardCore.ContentStudio.Api.Filters;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Display;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentPreview;
using OrchardCore.Contents;
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.Modules;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route("api/content-studio/v1")]
public sealed class ContentPreviewController : ContentStudioApiControllerBase
{
    private readonly IContentManager _contentManager;
    private readonly IContentManagerSession _contentManagerSession;
    private readonly IContentItemDisplayManager _contentItemDisplayManager;
    private readonly IAuthorizationService _authorizationService;
    private readonly IContentDefinitionManager _contentDefinitionManager;
    private readonly IContentStudioContentMutationService _contentMutationService;
    private readonly IUpdateModelAccessor _updateModelAccessor;
    private readonly YesSql.ISession _session;
    private readonly ContentStudioPreviewCache _previewCache;
    private readonly IClock _clock;
    /// <summary>
    /// Posted arrays replace the existing arrays instead of being merged element by element, so an
    /// array shortened in the editor is also shortened in the preview.
    /// </summary>
    private static readonly JsonMergeSettings UpdateJsonMergeSettings = new()
    {
        MergeArrayHandling = MergeArrayHandling.Replace
    };

    public ContentPreviewController(
        IContentManager contentManager,
        IContentManagerSession contentManagerSession,
        IContentItemDisplayManager contentItemDisplayManager,
        IAuthorizationService authorizationService,
        IContentDefinitionManager contentDefinitionManager,
        IContentStudioContentMutationService contentMutationService,
        IUpdateModelAccessor updateModelAccessor,
        YesSql.ISession session,
        ContentStudioPreviewCache previewCache,
        IClock clock)
    {
        _contentManager = contentManager;
        _contentManagerSession = contentManagerSession;
        _contentItemDisplayManager = contentItemDisplayManager;
        _authorizationService = authorizationService;
        _contentDefinitionManager = contentDefinitionManager;
        _contentMutationService = contentMutationService;
        _updateModelAccessor = updateModelAccessor;
        _session = session;
        _previewCache = previewCache;
        _clock = clock;
    }

    [HttpGet("content-items/{contentItemId}/preview")]
    public async Task<ActionResult<ContentPreviewResponse>> GetContentPreview(string contentItemId)
    {
        // Loads the latest version, so the permission check runs against the newest draft when one
        // exists.
        var contentItem = await _contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        if (contentItem == null)
        {
            return NotFound();
        }

        if (!await _authorizationService.AuthorizeAsync(User, CommonPermissions.PreviewContent, contentItem))
        {
            return Forbid();
        }

        // Points at the Contents module's Item/Preview action; a null or blank URL becomes a 500
        // problem response.
        var previewUrl = Url.Action(
            "Preview",
            "Item",
            new { area = "OrchardCore.Contents", contentItemId });
        return string.IsNullOrWhiteSpace(previewUrl)
            ? StudioProblem(StatusCodes.Status500InternalServerError, "Preview URL unavailable", "preview_url_unavailable")
            : new ContentPreviewResponse(previewUrl);
    }

    [ValidateAntiForgeryToken]
    [HttpPost("content-items/{contentItemId}/preview")]
    public async Task<IActionResult> RenderContentPreview(string contentItemId, [FromBody] ContentPreviewRequest request)
    {
        // The user id is stored with the cached draft and is needed to read it back; without a
        // NameIdentifier claim the request gets 401.
        var ownerUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(ownerUserId))
        {
            return Unauthorized();
        }

        // The route id and body id must match exactly with an ordinal comparison, so "abc" against
        // "ABC" returns 400.
        if (!string.Equals(contentItemId, request.ContentItem.ContentItemId, StringComparison.Ordinal))
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "Content item mismatch", "content_item_mismatch");
        }

        // Marks the request as a preview before the source item is resolved and built.
        HttpContext.Features.Set<ContentPreviewFeature>(ContentPreviewFeature.Instance);
        var previewSource = await ResolvePreviewSourceAsync(contentItemId, request.ContentItem.ContentType);
        if (previewSource.Error != null)
        {
            return previewSource.Error;
        }

        var previewItem = previewSource.ContentItem!;

        // The posted content is merged over the seed item; the cast requires the posted content to
        // be a JSON object.
        previewItem.Merge((JsonObject)request.ContentItem.Content, UpdateJsonMergeSettings);
        // The identity and state fields are overwritten after the merge, so posted values for
        // these fields do not survive.
        previewItem.ContentItemId = contentItemId;
        previewItem.Id = -1;
        previewItem.Latest = true;
        previewItem.Published = true;
        // A single clock reading feeds all timestamps. A cloned item keeps its CreatedUtc and gets
        // ModifiedUtc = now, and PublishedUtc falls back to that same now only when it is unset.
        var now = _clock.UtcNow;
        previewItem.CreatedUtc ??= now;
        previewItem.ModifiedUtc = now;
        previewItem.PublishedUtc ??= previewItem.ModifiedUtc;

        // Definition is null only when a stored item's type has no definition, and then
        // display-text handling and mutation preparation are skipped.
        if (previewSource.Definition is not null)
        {
            ContentStudioContentItemPolicy.ApplyEditableDisplayText(previewItem, previewSource.Definition);
            var mutationPreparation = await _contentMutationService.PrepareAsync(
                previewItem, previewSource.AuthoritativeContentItem, previewSource.Definition, User);
            if (!mutationPreparation.Succeeded)
            {
                // Cancels the YesSql session so that nothing tracked during preparation is
                // committed with this request.
                await _session.CancelAsync();
                if (mutationPreparation.Forbidden)
                {
                    return Forbid();
                }

                // If model validation passed, the failure concerns contained content: the result
                // is 422 with the service's code, or "contained_content_invalid" when it has none.
                // Otherwise the validation errors are returned.
                return mutationPreparation.Validation.Succeeded
                    ? StudioProblem(StatusCodes.Status422UnprocessableEntity, "Contained content is invalid", mutationPreparation.Code ?? "contained_content_invalid", mutationPreparation.Detail)
                    : ValidationProblem(mutationPreparation.Validation);
            }
        }

        // The content manager's own validation runs after mutation preparation, on the fully
        // merged item.
        var validation = await _contentManager.ValidateAsync(previewItem);
        if (!validation.Succeeded)
        {
            await _session.CancelAsync();
            return ValidationProblem(validation);
        }

        // Passes the client-supplied token, the draft and the owner id to the cache, which returns
        // the token used in the URL and the response.
        var token = await _previewCache.StoreAsync(previewItem, ownerUserId, request.Token);
        // Builds the URL of DisplayContentPreview for this token; the response carries both the
        // URL and the token.
        var redirectUrl = Url.Action(
            nameof(DisplayContentPreview),
            "ContentPreview",
            new { token });
        return string.IsNullOrWhiteSpace(redirectUrl)
            ? StudioProblem(StatusCodes.Status500InternalServerError, "Preview URL unavailable", "preview_url_unavailable")
            : Ok(new ContentPreviewResponse(redirectUrl, token));
    }

    [HttpGet("content-preview/{token}")]
    public async Task<IActionResult> DisplayContentPreview(string token)
    {
        var ownerUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(ownerUserId))
        {
            return Unauthorized();
        }

        // The lookup uses the owner id as well as the token; a null result gives 404.
        var draft = await _previewCache.GetAsync(token, ownerUserId);
        if (draft is null)
        {
            return NotFound();
        }

        // Preview permission is checked again at display time against the cached item itself.
        if (draft.ContentItem is null || !await _authorizationService.AuthorizeAsync(
                User, CommonPermissions.PreviewContent, draft.ContentItem))
        {
            return Forbid();
        }

        HttpContext.Features.Set<ContentPreviewFeature>(ContentPreviewFeature.Instance);
        // Registers the draft in the content manager session for this request.
        _contentManagerSession.Store(draft.ContentItem!);
        HttpContext.Items[ContentStudioPreviewBridgeFilter.ContextKey] = true;

        // When the draft has a preview path, the path goes into HttpContext.Items and an empty 200
        // is returned; otherwise the Detail display is built and rendered.
        if (!string.IsNullOrWhiteSpace(draft.PreviewUrl))
        {
            HttpContext.Items["PreviewPath"] = draft.PreviewUrl;
            return Ok();
        }

        var display = await _contentItemDisplayManager.BuildDisplayAsync(
            draft.ContentItem!, _updateModelAccessor.ModelUpdater, "Detail");
        return View("~/Areas/OrchardCore.ContentPreview/Views/Preview/Render.cshtml", display);
    }

    // The preview body is request-owned draft data; it may reverse-merge only against an authorized persisted same-type seed.
    private async Task<PreviewSource> ResolvePreviewSourceAsync(string contentItemId, string? contentType)
    {
        // No stored item means a new unsaved item of the requested type; a stored item means a
        // clone of its latest version.
        var latest = await _contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        return latest is null
            ? await CreateUnsavedPreviewSourceAsync(contentItemId, contentType)
            : await ClonePersistedPreviewSourceAsync(latest, contentType);
    }

    private async Task<PreviewSource> CreateUnsavedPreviewSourceAsync(string contentItemId, string? contentType)
    {
        // A blank type skips the lookup, and the null definition then gives 400, as does a type
        // that is not creatable.
        var definition = !string.IsNullOrWhiteSpace(contentType)
            ? await _contentDefinitionManager.GetTypeDefinitionAsync(contentType)
            : null;
        if (definition is null || !definition.IsCreatable())
        {
            return new(Error: StudioProblem(StatusCodes.Status400BadRequest, "Invalid content type", "invalid_content_type"));
        }

        var contentItem = await _contentManager.NewAsync(definition.Name);
        contentItem.ContentItemId = contentItemId;
        // The id is assigned before the checks so that they apply to that item; a new item needs
        // both edit and preview permission.
        if (!await _authorizationService.AuthorizeAsync(User, CommonPermissions.EditContent, contentItem) ||
            !await _authorizationService.AuthorizeAsync(User, CommonPermissions.PreviewContent, contentItem))
        {
            return new(Error: Forbid());
        }

        return new(contentItem, definition);
    }

    private async Task<PreviewSource> ClonePersistedPreviewSourceAsync(ContentItem latest, string? contentType)
    {
        // Permission is checked before the type comparison, so a caller without preview rights
        // gets 403 even when the type also differs.
        if (!await _authorizationService.AuthorizeAsync(User, CommonPermissions.PreviewContent, latest))
        {
            return new(Error: Forbid());
        }

        // A null requested type never equals the stored type and gives 400.
        if (!string.Equals(contentType, latest.ContentType, StringComparison.Ordinal))
        {
            return new(Error: StudioProblem(StatusCodes.Status400BadRequest, "Content type mismatch", "content_type_mismatch"));
        }

        var definition = await _contentDefinitionManager.GetTypeDefinitionAsync(latest.ContentType);
        // Two separate clones are made: the first receives the merge, and the second stays
        // unchanged as the authoritative base passed to PrepareAsync.
        return new(latest.Clone(), definition, latest.Clone());
    }

    /// <summary>
    /// A result carries either the seed item with its definition, plus an authoritative copy for
    /// stored items, or only Error.
    /// </summary>
    private sealed record PreviewSource(
        ContentItem? ContentItem = null,
        ContentTypeDefinition? Definition = null,
        ContentItem? AuthoritativeContentItem = null,
        IActionResult? Error = null);
}
