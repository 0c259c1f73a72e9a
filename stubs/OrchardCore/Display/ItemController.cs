// Stand-in for Orchard Core's content item controller (OrchardCore.Contents, area OrchardCore.Contents, controller Item): shows an item's published or latest version through views.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.ContentManagement;
using OrchardCore.Security.Permissions;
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
    public Task<IActionResult> Display(string contentItemId)
        => ShowAsync(contentItemId, VersionOptions.Published, CommonPermissions.ViewContent);

    [HttpGet("Contents/ContentItems/{contentItemId}/Preview")]
    public Task<IActionResult> Preview(string contentItemId)
        => ShowAsync(contentItemId, VersionOptions.Latest, CommonPermissions.PreviewContent);

    private async Task<IActionResult> ShowAsync(string contentItemId, VersionOptions version, Permission permission)
    {
        var contentItem = await contentManager.GetAsync(contentItemId, version);
        if (contentItem is null)
        {
            return NotFound();
        }

        if (!await authorizationService.AuthorizeAsync(User, permission, contentItem))
        {
            // Forbid is returned even when the user is anonymous, whereas Orchard Core's
            // controller challenges anonymous users and forbids only signed-in ones.
            return Forbid();
        }

        return View(await contentItemDisplayManager.BuildDisplayAsync(contentItem, updateModelAccessor.ModelUpdater, "Detail"));
    }
}
