/*
 * Serves a GET endpoint that loads a content item's latest version, requires publish permission on
 * it, and returns the menu dependencies the dependency service reports for that item and user.
 */
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.ContentManagement;
using OrchardCore.Contents;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route("api/content-studio/v1")]
public sealed class ContentDependenciesController : ContentStudioApiControllerBase
{
    private readonly IContentManager _contentManager;
    private readonly IAuthorizationService _authorizationService;
    private readonly IContentStudioMenuDependencyService _menuDependencyService;

    public ContentDependenciesController(
        IContentManager contentManager,
        IAuthorizationService authorizationService,
        IContentStudioMenuDependencyService menuDependencyService)
    {
        _contentManager = contentManager;
        _authorizationService = authorizationService;
        _menuDependencyService = menuDependencyService;
    }

    [HttpGet("content-items/{contentItemId}/menu-dependencies")]
    public async Task<ActionResult<ContentMenuDependenciesResponse>> GetMenuDependencies(string contentItemId)
    {
        // Latest includes drafts, so a never-published item is found rather than yielding 404.
        ContentItem contentItem = await _contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        if (contentItem is null)
        {
            return NotFound();
        }

        // The permission is checked against the loaded item, so an unknown id yields 404 before
        // any permission check.
        if (!await _authorizationService.AuthorizeAsync(User, CommonPermissions.PublishContent, contentItem))
        {
            return Forbid();
        }

        // The response depends on the calling user, so caches must not store it.
        Response.Headers.CacheControl = "private, no-store";

        // The service gets the id, not the loaded item.
        return new ContentMenuDependenciesResponse(
            await _menuDependencyService.GetPublishedDependenciesAsync(User, contentItemId));
    }
}
