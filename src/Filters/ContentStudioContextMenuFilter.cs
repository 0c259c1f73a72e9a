/*
 * Adds a Content Studio context menu to ordinary front-end pages for signed-in users. It skips
 * admin pages, content previews, redirects and results that are not views or pages. It finds the
 * routed content item from route values and asks every registered provider to add actions for it.
 * It then inserts a ContentStudioContextMenu shape at the top of the layout's Content zone. All of
 * this must happen before next() runs, because the layout is only rendered inside next().
 */
using OrchardCore.Admin;
using Microsoft.AspNetCore.Mvc.Filters;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using ZenriTra.OrchardCore.ContentStudio.Api.ViewModels;
using Microsoft.Extensions.Options;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Routing;
using OrchardCore.ContentPreview;
using OrchardCore.DisplayManagement;
using OrchardCore.DisplayManagement.Layout;
using OrchardCore.DisplayManagement.Shapes;
using OrchardCore.DisplayManagement.Zones;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Filters;

public sealed class ContentStudioContextMenuFilter : IAsyncResultFilter
{
    private readonly IEnumerable<IContentStudioContextMenuActionProvider> _actionProviders;

    private readonly IContentManager _contentManager;

    private readonly ILayoutAccessor _layoutAccessor;

    private readonly IOptions<AutorouteOptions> _autorouteOptions;

    private readonly IShapeFactory _shapeFactory;

    public ContentStudioContextMenuFilter(
        IEnumerable<IContentStudioContextMenuActionProvider> actionProviders,
        IContentManager contentManager,
        ILayoutAccessor layoutAccessor,
        IOptions<AutorouteOptions> autorouteOptions,
        IShapeFactory shapeFactory)
    {
        _actionProviders = actionProviders;
        _contentManager = contentManager;
        _layoutAccessor = layoutAccessor;
        _autorouteOptions = autorouteOptions;
        _shapeFactory = shapeFactory;
    }

    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // Any of these conditions passes the result through untouched, so no menu work or content
        // lookup happens on admin screens, previews, redirects or for anonymous users.
        if (!context.IsViewOrPageResult() ||
            context.HttpContext.User.Identity?.IsAuthenticated != true ||
            AdminAttribute.IsApplied(context.HttpContext) ||
            context.HttpContext.Features.Get<ContentPreviewFeature>() is not null ||
            IsRedirect(context.HttpContext.Response))
        {
            await next();

            return;
        }

        // This can be null when the route carries no content item id. Providers are still invoked
        // and receive that null item.
        var routeContentItem = await GetRouteContentItemAsync(context);
        await AddContextMenuAsync(routeContentItem);

        await next();
    }

    private async Task AddContextMenuAsync(ContentItem contentItem)
    {
        var actionContext = new ContentStudioContextMenuActionContext(contentItem);

        foreach (var provider in _actionProviders)
        {
            await provider.PopulateAsync(actionContext);
        }

        // If no provider adds an action, no shape is created, so no empty menu is rendered.
        if (actionContext.Actions.Count == 0)
        {
            return;
        }

        // Positions are compared with Orchard's flat position comparer rather than as plain
        // strings.
        var actions = actionContext.Actions.OrderBy(
            action => action.Position,
            FlatPositionComparer.Instance).ToArray();

        var menuShape = await _shapeFactory.CreateAsync<ContentStudioContextMenuViewModel>(
            "ContentStudioContextMenu",
            viewModel =>
            {
                viewModel.ContentItem = contentItem;
                viewModel.Actions = actions;
            });

        var layout = await _layoutAccessor.GetLayoutAsync();
        // If the Content zone is not a Shape instance, the menu is silently dropped.
        if (layout.Zones["Content"] is Shape contentZone)
        {
            // The "before" position puts the menu ahead of the other items already in the Content
            // zone.
            await contentZone.AddAsync(menuShape, "before");
        }
    }

    private async Task<ContentItem> GetRouteContentItemAsync(ResultExecutingContext context)
    {
        var autorouteOptions = _autorouteOptions.Value;
        // The key configured for Autoroute is tried first. The literal "contentItemId" route value
        // is the fallback when that key is empty or absent.
        var contentItemId =
            GetRouteValue(context, autorouteOptions.ContentItemIdKey) ??
            GetRouteValue(context, "contentItemId");

        if (string.IsNullOrWhiteSpace(contentItemId))
        {
            return null;
        }

        var jsonPath =
            GetRouteValue(context, autorouteOptions.JsonPathKey) ??
            GetRouteValue(context, "jsonPath");

        // A jsonPath route value, when present, selects an item contained inside the routed item
        // instead of the item itself.
        return await _contentManager.GetAsync(contentItemId, jsonPath);
    }

    /// <summary>
    /// An empty key or a missing route value yields null, which lets the ?? fallbacks above take
    /// over.
    /// </summary>
    private static string GetRouteValue(ResultExecutingContext context, string key)
        => !string.IsNullOrEmpty(key) && context.RouteData.Values.TryGetValue(key, out var value)
            ? value?.ToString()
            : null;

    /// <summary>
    /// Any 3xx status, including 304, counts as a redirect here and suppresses the menu.
    /// </summary>
    private static bool IsRedirect(Microsoft.AspNetCore.Http.HttpResponse response)
        => response.StatusCode is >= 300 and < 400;
}
