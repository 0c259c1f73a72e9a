/*
 * Exposes an HTTP API for Content Studio content items covering filtered listing, unsaved drafts,
 * reads, saves, lifecycle commands and version history. Reads load items through the Orchard
 * content manager and check a view or edit permission through the Content Studio authorization
 * service before projecting the item into a response. Saves and lifecycle commands hand their
 * input to the command service, and CommandResultAsync turns each outcome into a status code. Most
 * of them also forward the If-Match header as the expected version tag. The list endpoint
 * normalizes and checks its query values before delegating to the list service, and history reads
 * query the YesSql content item index directly.
 */
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Records;
using OrchardCore.Contents;
using OrchardCore.Json;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

/// <summary>Serves and changes Content Studio Library content items.</summary>
[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route("api/content-studio/v1")]
public sealed class ContentItemsController : ContentStudioApiControllerBase
{
    private readonly IContentDefinitionManager _contentDefinitionManager;
    private readonly IContentManager _contentManager;
    private readonly IContentStudioContentAuthorizationService _contentAuthorizationService;
    private readonly IContentStudioCollectionService _collectionService;
    private readonly IContentStudioContentCommandService _contentCommandService;
    private readonly IContentStudioContentListService _contentListService;
    private readonly IContentStudioContentItemProjectionService _contentItemProjectionService;
    /// <summary>
    /// Only GetHistory uses the session, to read index rows for every version of an item without
    /// loading the version documents.
    /// </summary>
    private readonly YesSql.ISession _session;
    /// <summary>
    /// Passed to every JSON response so that content items serialize with the Orchard document
    /// serializer settings rather than the default MVC ones.
    /// </summary>
    private readonly IOptions<DocumentJsonSerializerOptions> _documentJsonOptions;

    /// <summary>Initializes a new instance of the <see cref="ContentItemsController"/> class.</summary>
    /// <param name="contentDefinitionManager">Orchard content definition manager.</param>
    /// <param name="contentManager">Orchard content manager.</param>
    /// <param name="contentAuthorizationService">Content Studio content authorization service.</param>
    /// <param name="collectionService">Content Studio collection service.</param>
    /// <param name="contentCommandService">Content Studio content command service.</param>
    /// <param name="contentListService">Content Studio content-list service.</param>
    /// <param name="contentItemProjectionService">Content Studio content-item response service.</param>
    /// <param name="session">YesSql session for indexed version queries.</param>
    /// <param name="documentJsonOptions">Orchard Core JSON options.</param>
    public ContentItemsController(
        IContentDefinitionManager contentDefinitionManager,
        IContentManager contentManager,
        IContentStudioContentAuthorizationService contentAuthorizationService,
        IContentStudioCollectionService collectionService,
        IContentStudioContentCommandService contentCommandService,
        IContentStudioContentListService contentListService,
        IContentStudioContentItemProjectionService contentItemProjectionService,
        YesSql.ISession session,
        IOptions<DocumentJsonSerializerOptions> documentJsonOptions)
    {
        _contentDefinitionManager = contentDefinitionManager;
        _contentManager = contentManager;
        _contentAuthorizationService = contentAuthorizationService;
        _collectionService = collectionService;
        _contentCommandService = contentCommandService;
        _contentListService = contentListService;
        _contentItemProjectionService = contentItemProjectionService;
        _session = session;
        _documentJsonOptions = documentJsonOptions;
    }

    /// <summary>Lists paginated Content Studio Library content items.</summary>
    /// <param name="contentType">The requested content type id.</param>
    /// <param name="contentTypes">Repeated content type filters.</param>
    /// <param name="contentItemIds">Selected content item ids.</param>
    /// <param name="containerId">The current Library collection slug.</param>
    /// <param name="scope">The requested Content Studio scope.</param>
    /// <param name="status">The requested lifecycle status.</param>
    /// <param name="search">The requested search filter.</param>
    /// <param name="author">The requested author filter.</param>
    /// <param name="modifiedSinceUtc">The requested lower modified-date bound.</param>
    /// <param name="sort">The requested sort order.</param>
    /// <param name="page">The one-based page number.</param>
    /// <param name="pageSize">The requested pagination size, capped to 100.</param>
    /// <param name="includeFacets">Whether to include facets.</param>
    /// <returns>A paginated Content Studio response.</returns>
    [HttpGet("content-items")]
    public async Task<ActionResult<PagedContentItemsResponse>> GetContentItems(
        [FromQuery] string? contentType,
        [FromQuery] string[]? contentTypes,
        [FromQuery] string[]? contentItemIds,
        [FromQuery] string? containerId,
        [FromQuery] string scope = "all",
        [FromQuery] string status = "latest",
        [FromQuery(Name = "q")] string? search = null,
        [FromQuery] string? author = null,
        [FromQuery] DateTime? modifiedSinceUtc = null,
        [FromQuery] string sort = "modified-desc",
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30,
        [FromQuery] bool includeFacets = false)
    {
        // Out-of-range paging is corrected rather than rejected: page 0 or -3 becomes 1, and
        // pageSize 0 becomes 1 while 500 becomes 100.
        page = Math.Max(page, 1);
        pageSize = Math.Clamp(pageSize, 1, 100);
        // Upper-casing makes the whitelist checks below case-insensitive, so " Published " becomes
        // "PUBLISHED", and the list service receives these upper-cased forms.
        scope = scope.Trim().ToUpperInvariant();
        status = status.Trim().ToUpperInvariant();
        sort = sort.Trim().ToUpperInvariant();
        // Blank or whitespace-only text becomes null so the list service sees no filter; otherwise
        // the text is trimmed and cut to its first 200 characters.
        search = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        search = search?[..Math.Min(search.Length, 200)];
        author = string.IsNullOrWhiteSpace(author) ? null : author.Trim();
        author = author?[..Math.Min(author.Length, 200)];
        // Only these five scopes are accepted, and any other value returns 400 with the code
        // invalid_scope before any query runs.
        if (scope is not ("ALL" or "LIBRARY" or "STRUCTURE" or "MENUS" or "TAXONOMIES"))
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "Unsupported content scope", "invalid_scope");
        }

        // Both "DRAFT" and "DRAFTS" pass this check; any difference between them is left to the
        // list service.
        if (status is not ("LATEST" or "PUBLISHED" or "PUBLISHED-WITH-DRAFT" or "DRAFT" or "DRAFTS" or "SCHEDULED"))
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "Unsupported content status", "invalid_status", "Use latest, published, published-with-draft, draft, drafts, or scheduled.");
        }

        if (sort is not ("MODIFIED-DESC" or "MODIFIED-ASC" or "TITLE-ASC" or "TITLE-DESC"))
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "Unsupported sort order", "invalid_sort");
        }

        // The repeated contentTypes values and the single contentType are merged, blanks are
        // dropped, and the rest are trimmed and deduplicated case-sensitively, keeping at most 50.
        // For example, contentTypes ["Article", " Article"] with contentType "Blog" yields
        // ["Article", "Blog"], because the trimmed duplicate is removed and Append puts the single
        // value last.
        var contentTypeFilters = (contentTypes ?? [])
            .Append(contentType)
            .Where(type => !string.IsNullOrWhiteSpace(type))
            .Select(type => type!.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(50)
            .ToArray();
        // Selected ids are trimmed and deduplicated ordinally, and at most the first 100 distinct
        // ids are kept.
        var selectedContentItemIds = (contentItemIds ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(100)
            .ToArray();
        // The request-aborted token lets the list query stop when the client disconnects, and a
        // blank containerId is passed on as null.
        var result = await _contentListService.QueryAsync(
            User,
            new ContentStudioContentListQuery(
                scope,
                contentTypeFilters,
                selectedContentItemIds,
                string.IsNullOrWhiteSpace(containerId) ? null : containerId.Trim(),
                status,
                search,
                author,
                modifiedSinceUtc,
                sort,
                page,
                pageSize,
                includeFacets),
            HttpContext.RequestAborted);
        // Each known list failure maps to its own response: an unknown type gives 404, a denied
        // permission gives a forbid challenge, and a bad collection gives 400.
        if (result.Failure == ContentStudioContentListFailure.ContentTypeNotFound)
        {
            return StudioProblem(StatusCodes.Status404NotFound, "Content type not found", "content_type_not_found");
        }

        if (result.Failure == ContentStudioContentListFailure.Forbidden)
        {
            return Forbid();
        }

        if (result.Failure == ContentStudioContentListFailure.InvalidCollection)
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "Invalid Content Studio collection", "invalid_collection");
        }

        // When none of the failures above matched, the response built by the service is sent as
        // the body.
        return result.Response!;
    }

    /// <summary>Gets a new draft item without saving it.</summary>
    /// <param name="contentType">The content type to create.</param>
    /// <param name="containerId">An optional Library collection slug.</param>
    /// <returns>The new content item draft response.</returns>
    [HttpGet("content-items/new/{contentType}")]
    public async Task<IActionResult> NewContentItem(string contentType, [FromQuery] string? containerId)
    {
        // The type definition is checked first, so an unknown type gives 404 before any item is
        // created or any permission is checked.
        var typeDefinition = await _contentDefinitionManager.GetTypeDefinitionAsync(contentType);
        if (typeDefinition is null)
        {
            return StudioProblem(StatusCodes.Status404NotFound, "Content type not found", "content_type_not_found");
        }

        // The item is built in memory only and this method never saves it. Authorization runs
        // against this new instance, so type-specific edit rules apply to it.
        var contentItem = await _contentManager.NewAsync(contentType);
        if (!await _contentAuthorizationService.AuthorizeAsync(User, CommonPermissions.EditContent, contentItem))
        {
            return Forbid();
        }

        // The collection is optional. When given, it must resolve for the current user and must
        // allow this content type, or the request fails with 400 invalid_collection.
        if (!string.IsNullOrWhiteSpace(containerId))
        {
            var collectionContext = await _collectionService.ResolveAsync(User, containerId.Trim());
            if (collectionContext is null || !collectionContext.Allows(contentType))
            {
                return StudioProblem(StatusCodes.Status400BadRequest, "Invalid Content Studio collection", "invalid_collection");
            }

            // Attachment happens before projection, so the returned draft reflects the item after
            // it has been attached to the collection.
            await _collectionService.AttachAsync(contentItem, collectionContext);
        }

        var response = await _contentItemProjectionService.CreateResponseAsync(User, contentItem);
        return ContentItemResult(response, _documentJsonOptions);
    }

    /// <summary>Gets a content item by id.</summary>
    /// <param name="contentItemId">The content item id.</param>
    /// <returns>The content item response.</returns>
    [HttpGet("content-items/{contentItemId}")]
    public async Task<IActionResult> GetContentItem(string contentItemId)
    {
        // The latest version is loaded, which may be an unpublished draft rather than the
        // published one.
        var contentItem = await _contentManager.GetAsync(
            contentItemId,
            VersionOptions.Latest);
        // A missing item returns 404 before any authorization check.
        if (contentItem is null)
        {
            return NotFound();
        }

        if (!await _contentAuthorizationService.AuthorizeAsync(User, CommonPermissions.ViewContent, contentItem))
        {
            return Forbid();
        }

        var response = await _contentItemProjectionService.CreateResponseAsync(User, contentItem);
        return ContentItemResult(response, _documentJsonOptions);
    }

    /// <summary>Creates a content item.</summary>
    /// <param name="request">The save request.</param>
    /// <returns>The saved content item response.</returns>
    [HttpPost("content-items")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateContentItem([FromBody] SaveContentItemRequest request)
    {
        // Unlike update and the lifecycle commands, creation passes no expected version tag.
        var result = await _contentCommandService.CreateAsync(User, request.ContentItem);
        return await CommandResultAsync(result);
    }

    /// <summary>Updates a content item draft.</summary>
    /// <param name="contentItemId">The route content item id.</param>
    /// <param name="request">The save request.</param>
    /// <returns>The saved content item response.</returns>
    [HttpPut("content-items/{contentItemId}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateContentItem(string contentItemId, [FromBody] SaveContentItemRequest request)
    {
        // The raw If-Match value, or null when the header is absent, is handed to the command
        // service. The service decides whether a missing tag is acceptable and reports
        // VersionTagRequired (428) or VersionConflict (412) when it is not.
        var result = await _contentCommandService.UpdateAsync(
            User,
            contentItemId,
            request.ContentItem,
            GetExpectedVersionTag());
        return await CommandResultAsync(result);
    }

    /// <summary>Publishes a content item.</summary>
    /// <param name="contentItemId">The content item id.</param>
    /// <returns>The published content item response.</returns>
    [HttpPost("content-items/{contentItemId}/publish")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PublishContentItem(string contentItemId)
    {
        var result = await _contentCommandService.PublishAsync(
            User,
            contentItemId,
            GetExpectedVersionTag());
        return await CommandResultAsync(result);
    }

    /// <summary>Unpublishes a content item.</summary>
    /// <param name="contentItemId">The content item id.</param>
    /// <returns>The unpublished content item response.</returns>
    [HttpPost("content-items/{contentItemId}/unpublish")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UnpublishContentItem(string contentItemId)
    {
        var result = await _contentCommandService.UnpublishAsync(
            User,
            contentItemId,
            GetExpectedVersionTag());
        return await CommandResultAsync(result);
    }

    /// <summary>Discards a draft of a content item.</summary>
    /// <param name="contentItemId">The content item id.</param>
    /// <returns>The current content item response.</returns>
    [HttpPost("content-items/{contentItemId}/discard-draft")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DiscardDraft(string contentItemId)
    {
        var result = await _contentCommandService.DiscardDraftAsync(
            User,
            contentItemId,
            GetExpectedVersionTag());
        return await CommandResultAsync(result);
    }

    /// <summary>Clones a content item.</summary>
    /// <param name="contentItemId">The source content item id.</param>
    /// <returns>The cloned content item response.</returns>
    [HttpPost("content-items/{contentItemId}/clone")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CloneContentItem(string contentItemId)
    {
        // Clone, like create, passes no expected version tag.
        var result = await _contentCommandService.CloneAsync(User, contentItemId);
        return await CommandResultAsync(result);
    }

    /// <summary>Deletes a content item.</summary>
    /// <param name="contentItemId">The content item id.</param>
    /// <returns>The command outcome.</returns>
    [HttpDelete("content-items/{contentItemId}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteContentItem(string contentItemId)
    {
        var result = await _contentCommandService.DeleteAsync(
            User,
            contentItemId,
            GetExpectedVersionTag());
        return await CommandResultAsync(result);
    }

    /// <summary>Lists the versions of a content item.</summary>
    /// <param name="contentItemId">The stable content item id.</param>
    /// <returns>Indexed version metadata, newest creation first.</returns>
    [HttpGet("content-items/{contentItemId}/history")]
    public async Task<ActionResult<IReadOnlyList<ContentVersionSummary>>> GetHistory(string contentItemId)
    {
        // Authorization and the versioning check both use the latest version, and that decision
        // then covers every version listed below.
        var latest = await _contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        if (latest is null)
        {
            return NotFound();
        }

        if (!await _contentAuthorizationService.AuthorizeAsync(User, CommonPermissions.ViewContent, latest))
        {
            return Forbid();
        }

        // Types without versioning return 409 content_not_versionable rather than an empty list.
        if (!await _contentItemProjectionService.IsVersionableAsync(latest))
        {
            return StudioProblem(
                StatusCodes.Status409Conflict,
                "Version history is unavailable",
                "content_not_versionable",
                "The content type does not have versioning enabled.");
        }

        // All index rows for this item id are read, newest CreatedUtc first. Only index metadata
        // is returned, not the version documents.
        var versions = await _session.QueryIndex<ContentItemIndex>(
                index => index.ContentItemId == contentItemId)
            .OrderByDescending(index => index.CreatedUtc)
            .ListAsync();
        // Each row becomes a summary whose status label comes from GetVersionStatus.
        return versions.Select(item => new ContentVersionSummary(
                item.ContentItemVersionId,
                GetVersionStatus(item),
                item.CreatedUtc,
                item.ModifiedUtc,
                item.Author))
            .ToArray();
    }

    /// <summary>Gets the stored document for one content version.</summary>
    /// <param name="contentItemId">The stable content item id.</param>
    /// <param name="contentItemVersionId">The requested version id.</param>
    /// <returns>The version document bound to the route content item id.</returns>
    [HttpGet("content-items/{contentItemId}/history/{contentItemVersionId}")]
    public async Task<IActionResult> GetHistoryVersion(
        string contentItemId,
        string contentItemVersionId)
    {
        // Permission is checked on the latest version of the route item, not on the requested
        // version itself.
        var latest = await _contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        if (latest is null)
        {
            return NotFound();
        }

        if (!await _contentAuthorizationService.AuthorizeAsync(User, CommonPermissions.ViewContent, latest))
        {
            return Forbid();
        }

        if (!await _contentItemProjectionService.IsVersionableAsync(latest))
        {
            return StudioProblem(
                StatusCodes.Status409Conflict,
                "Version history is unavailable",
                "content_not_versionable",
                "The content type does not have versioning enabled.");
        }

        // The version is looked up by version id alone, so the following ContentItemId comparison
        // is what ties it to the route item. Without it, a version of another item could be read
        // under this item's permission check.
        var version = (await _contentManager.GetVersionAsync(contentItemVersionId))?.Clone();
        if (version is null ||
            !string.Equals(version.ContentItemId, contentItemId, StringComparison.Ordinal))
        {
            return NotFound();
        }

        // The response asks clients and intermediaries not to store the document, since it is
        // served from a per-user permission check.
        Response.Headers.CacheControl = "private, no-store";
        return new JsonResult(
            new ContentVersionDetail(version),
            _documentJsonOptions.Value.SerializerOptions);
    }

    /// <summary>Restores a content version.</summary>
    /// <param name="contentItemId">The stable content item id.</param>
    /// <param name="contentItemVersionId">The version id to restore.</param>
    /// <returns>The restored content item response.</returns>
    [HttpPost("content-items/{contentItemId}/history/{contentItemVersionId}/restore")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RestoreHistoryVersion(string contentItemId, string contentItemVersionId)
    {
        // The expected version tag from If-Match is forwarded so the command service can detect
        // that the item changed since the client last read it.
        var result = await _contentCommandService.RestoreAsync(
            User,
            contentItemId,
            contentItemVersionId,
            GetExpectedVersionTag());
        return await CommandResultAsync(result);
    }

    /// <summary>
    /// Maps each command outcome to an HTTP result. Only the None case builds a content item body,
    /// and any unmapped enum value throws.
    /// </summary>
    private async Task<IActionResult> CommandResultAsync(ContentStudioContentCommandResult result)
    {
        switch (result.Failure)
        {
            case ContentStudioContentCommandFailure.None:
                // A success without an item means the command service broke its contract, so this
                // throws instead of returning an empty 200.
                if (result.ContentItem is null)
                {
                    throw new InvalidOperationException("A successful result returned no content item.");
                }

                // IsHomepage from the command result is passed to the projection so the response
                // can reflect the item's homepage state.
                var response = await _contentItemProjectionService.CreateResponseAsync(
                    User,
                    result.ContentItem,
                    result.IsHomepage);
                // A new item, from create or clone, returns 201. Every other successful command
                // returns 200.
                return ContentItemResult(
                    response,
                    _documentJsonOptions,
                    result.Created ? StatusCodes.Status201Created : StatusCodes.Status200OK);
            case ContentStudioContentCommandFailure.NoContent:
                return NoContent();
            case ContentStudioContentCommandFailure.NotFound:
                return NotFound();
            case ContentStudioContentCommandFailure.Forbidden:
                return Forbid();
            case ContentStudioContentCommandFailure.Validation:
                return ValidationProblem(result.Validation);
            case ContentStudioContentCommandFailure.VersionConflict:
                // The ETag header carries the current version tag, so the client can reload the
                // item or retry with that value in If-Match. The result is 412.
                Response.Headers.ETag = result.CurrentVersionTag!;
                return StudioProblem(
                    StatusCodes.Status412PreconditionFailed,
                    result.Title!,
                    result.Code!,
                    result.Detail);
            // This case returns 428 when the command service requires an If-Match tag that the
            // request did not supply.
            case ContentStudioContentCommandFailure.VersionTagRequired:
                return StudioProblem(
                    StatusCodes.Status428PreconditionRequired,
                    result.Title!,
                    result.Code!,
                    result.Detail);
            case ContentStudioContentCommandFailure.InvalidRequest:
                return StudioProblem(
                    StatusCodes.Status400BadRequest,
                    result.Title!,
                    result.Code!,
                    result.Detail);
            case ContentStudioContentCommandFailure.Conflict:
                return StudioProblem(
                    StatusCodes.Status409Conflict,
                    result.Title!,
                    result.Code!,
                    result.Detail);
            case ContentStudioContentCommandFailure.UnprocessableEntity:
                return StudioProblem(
                    StatusCodes.Status422UnprocessableEntity,
                    result.Title!,
                    result.Code!,
                    result.Detail);
            default:
                throw new InvalidOperationException("Unsupported content command outcome.");
        }
    }

    /// <summary>
    /// The first If-Match value is returned exactly as sent, with no handling of quotes or a weak
    /// prefix, and null means the header is absent.
    /// </summary>
    private string? GetExpectedVersionTag() => Request.Headers[HeaderNames.IfMatch].FirstOrDefault();

    /// <summary>
    /// Published takes precedence over Latest. A row that is both published and latest reads
    /// "published", a latest unpublished row reads "draft", and all other rows read "previous".
    /// </summary>
    private static string GetVersionStatus(ContentItemIndex item)
    {
        if (item.Published)
        {
            return "published";
        }

        return item.Latest ? "draft" : "previous";
    }
}
