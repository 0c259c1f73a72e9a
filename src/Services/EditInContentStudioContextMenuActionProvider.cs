/*
 * Adds an "Edit this item in Content Studio" entry to the context menu. The entry appears only
 * when the request has an authenticated user who may use the studio and may edit the given item.
 * The checks run in order and stop at the first failure, which leaves the action list untouched.
 * The link is built from the current request plus the escaped content item id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using ZenriTra.OrchardCore.ContentStudio.Core.Permissions;
using OrchardCore.Contents;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed class EditInContentStudioContextMenuActionProvider : IContentStudioContextMenuActionProvider
{
    private readonly IAuthorizationService _authorizationService;
    private readonly IContentStudioContentAuthorizationService _contentAuthorizationService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public EditInContentStudioContextMenuActionProvider(
        IAuthorizationService authorizationService,
        IContentStudioContentAuthorizationService contentAuthorizationService,
        IHttpContextAccessor httpContextAccessor)
    {
        _authorizationService = authorizationService;
        _contentAuthorizationService = contentAuthorizationService;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task PopulateAsync(ContentStudioContextMenuActionContext context)
    {
        // Short-circuiting confirms the item and HttpContext exist before they are used. The
        // per-item edit check runs only after the general studio permission passes.
        if (context.ContentItem is not { } contentItem ||
            _httpContextAccessor.HttpContext is not { } httpContext ||
            httpContext.User.Identity?.IsAuthenticated != true ||
            !await _authorizationService.AuthorizeAsync(
                httpContext.User,
                ContentStudioPermissions.UseContentStudio) ||
            !await _contentAuthorizationService.AuthorizeAsync(
                httpContext.User,
                CommonPermissions.EditContent,
                contentItem))
        {
            return;
        }

        // Only one action is added per call, with a fixed name and position.
        context.Actions.Add(new ContentStudioContextMenuAction
        {
            Name = "EditInContentStudio",
            Text = "Edit this item in Content Studio",
            Url = OpenContentStudioContextMenuActionProvider.BuildStudioUrl(
                httpContext.Request,
                $"/content/{Uri.EscapeDataString(contentItem.ContentItemId)}"),
            Position = "10"
        });
    }
}
