// Stand-in for Orchard Core's content item controller (OrchardCore.Contents, area OrchardCore.Contents, controller Item): shows an item's published or latest version through views.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Display;
using OrchardCore.DisplayManagement.ModelBinding;

namespace OrchardCore.Contents.Controllers;

[Area("OrchardCore.Contents")]
public sealed class ItemController(
    IContentManager contentManager,
    IContentItemDisplayManager contentItemDisplayManager,
    IUpdateModelAccessor updateModelAccessor,
    IAuthorizationService authorizationService) : Controller
{
    [HttpGet("Contents/ContentItems/{contentItemId}")]
    public async Task<IActionResult> Display(string contentItemId)
    {
        var contentItem = await contentManager.GetAsync(contentItemId, VersionOptions.Published);
        if (contentItem is null)
        {
            return NotFound();
        }

        if (!await authorizationService.AuthorizeAsync(User, CommonPermissions.ViewContent, contentItem))
        {
            return Forbid();
        }

        return View(await contentItemDisplayManager.BuildDisplayAsync(contentItem, updateModelAccessor.ModelUpdater, "Detail"));
    }

    [HttpGet("Contents/ContentItems/{contentItemId}/Preview")]
    public async Task<IActionResult> Preview(string contentItemId)
    {
        var contentItem = await contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        if (contentItem is null)
        {
            return NotFound();
        }

        if (!await authorizationService.AuthorizeAsync(User, CommonPermissions.PreviewContent, contentItem))
        {
            return Forbid();
        }

        return View(await contentItemDisplayManager.BuildDisplayAsync(contentItem, updateModelAccessor.ModelUpdater, "Detail"));
    }
}
