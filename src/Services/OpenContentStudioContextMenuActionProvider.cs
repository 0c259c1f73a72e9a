/*
 * Adds an "Open Content Studio" context-menu action for signed-in users who hold the
 * UseContentStudio permission, linking to the studio's content route under the request's path
 * base.
 */
using ZenriTra.OrchardCore.ContentStudio.Core.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed class OpenContentStudioContextMenuActionProvider : IContentStudioContextMenuActionProvider
{
    private readonly IAuthorizationService _authorizationService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public OpenContentStudioContextMenuActionProvider(
        IAuthorizationService authorizationService,
        IHttpContextAccessor httpContextAccessor)
    {
        _authorizationService = authorizationService;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task PopulateAsync(ContentStudioContextMenuActionContext context)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        // Returns without adding anything when there is no current request or the user is
        // anonymous; because of the short-circuit, authorization only runs for authenticated
        // users.
        if (httpContext?.User.Identity?.IsAuthenticated != true ||
            !await _authorizationService.AuthorizeAsync(httpContext.User, ContentStudioPermissions.UseContentStudio))
        {
            return;
        }

        context.Actions.Add(new ContentStudioContextMenuAction
        {
            Name = "OpenContentStudio",
            Text = "Open Content Studio",
            Url = BuildStudioUrl(httpContext.Request, "/content"),
            Position = "0"
        });
    }

    /// <summary>
    /// With PathBase "/site1" and route "/content" this yields "/site1/content-studio#/content";
    /// the route sits in the fragment, so the server only receives /content-studio.
    /// </summary>
    internal static string BuildStudioUrl(HttpRequest request, string route)
        => $"{request.PathBase}/content-studio#{route}";
}
