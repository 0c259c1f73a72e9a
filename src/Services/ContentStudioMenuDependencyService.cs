/*
 * Finds published Menu items whose menu-item trees link to a given content item, and records for
 * each menu whether every matching link checks content permissions. GetPublishedDependenciesAsync
 * loads published menus and runs the recursive FindLinks over each menu's JSON items. It then
 * authorizes the user against each matching menu and sorts the results by display text. A menu's
 * name is returned only when the user may both manage and view it.
 */
using System.Security.Claims;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using Microsoft.AspNetCore.Authorization;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Records;
using OrchardCore.Contents;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

/// <summary>
/// Resolves Menu Items list parts that would visibly change after a content item is unpublished.
/// </summary>
public sealed class ContentStudioMenuDependencyService : IContentStudioMenuDependencyService
{
    private readonly ISession _session;
    private readonly IContentManager _contentManager;
    private readonly IAuthorizationService _authorizationService;

    /// <summary>
    /// Creates a menu dependency service.
    /// </summary>
    /// <param name="session">The YesSql session.</param>
    /// <param name="contentManager">The content manager.</param>
    /// <param name="authorizationService">The authorization service.</param>
    public ContentStudioMenuDependencyService(
        ISession session,
        IContentManager contentManager,
        IAuthorizationService authorizationService)
    {
        _session = session;
        _contentManager = contentManager;
        _authorizationService = authorizationService;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ContentMenuDependency>> GetPublishedDependenciesAsync(
        ClaimsPrincipal user,
        string contentItemId)
    {
        // Loads every published Menu item, and matching against the linked item then happens in
        // memory over each menu's JSON content.
        var menus = await _session.Query<ContentItem, ContentItemIndex>()
            .Where(index => index.ContentType == "Menu" && index.Published)
            .ListAsync(_contentManager);
        var dependencies = new List<ContentMenuDependency>();
        foreach (var menu in menus)
        {
            // A menu without MenuItemsListPart yields a null array, so FindLinks returns an empty
            // list and the menu is skipped.
            var content = (JsonObject)menu.Content;
            var linksHideWhenUnpublished = FindLinks(content["MenuItemsListPart"]?["MenuItems"] as JsonArray, contentItemId);
            if (linksHideWhenUnpublished.Count == 0)
            {
                continue;
            }

            // Authorization runs only for menus that actually link to the item, and ViewContent is
            // checked only when ManageMenu has already passed.
            var canManageMenu = await _authorizationService.AuthorizeAsync(user, global::OrchardCore.Menu.Permissions.ManageMenu, menu);
            var canViewMenu = canManageMenu
                && await _authorizationService.AuthorizeAsync(user, CommonPermissions.ViewContent, menu);
            // The last argument is true only when every matching link checks permissions, so links
            // [true, false] give false. A null display text hides the menu's name.
            dependencies.Add(new ContentMenuDependency(
                menu.ContentItemId,
                canViewMenu ? menu.DisplayText : null,
                linksHideWhenUnpublished.All(link => link)));
        }

        // The comparer orders null display texts before any non-null text.
        return dependencies.OrderBy(dependency => dependency.DisplayText, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Finds links pointing to <paramref name="contentItemId"/>; nested links are included recursively.
    /// </summary>
    private static List<bool> FindLinks(JsonArray? items, string contentItemId)
    {
        var result = new List<bool>();
        if (items is null)
        {
            return result;
        }

        foreach (var item in items.OfType<JsonObject>())
        {
            // Ids are compared to the requested item id ignoring case.
            if ((item["ContentMenuItemPart"] as JsonObject)?["SelectedContentItem"]?["ContentItemIds"] is JsonArray ids &&
                ids.Any(id => string.Equals(id?.GetValue<string>(), contentItemId, StringComparison.OrdinalIgnoreCase)))
            {
                // A missing or non-true CheckContentPermissions value is recorded as false.
                result.Add((item["ContentMenuItemPart"] as JsonObject)?["CheckContentPermissions"]?.GetValue<bool>() == true);
            }

            // Children are searched even when their parent matched, so links at any depth each add
            // an entry.
            result.AddRange(FindLinks((item["MenuItemsListPart"]?["MenuItems"] as JsonArray), contentItemId));
        }

        return result;
    }
}
