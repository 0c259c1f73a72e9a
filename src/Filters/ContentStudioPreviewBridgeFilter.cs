using Microsoft.AspNetCore.Mvc.Filters;
using OrchardCore.ContentPreview;
using OrchardCore.ResourceManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Filters;

/// <summary>
/// Registers the admin preview bridge when the action flagged the response
/// via <c>HttpContext.Items["ContentStudioPreviewBridge"] = true</c>.
/// Gates on its own context key, so previews without the flag stay untouched.
/// </summary>
public sealed class ContentStudioPreviewBridgeFilter : IAsyncResultFilter
{
    private readonly IResourceManager _resources;

    public ContentStudioPreviewBridgeFilter(IResourceManager resources)
    {
        _resources = resources;
    }

    public Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // All conditions must hold. The item must be the boolean true, so a string "true" or a
        // false value skips registration.
        if (context.IsViewOrPageResult() &&
            context.HttpContext.Features.Get<ContentPreviewFeature>() is not null &&
            context.HttpContext.Items[ContextKey] is bool flagged &&
            flagged &&
            (context.HttpContext.User.Identity?.IsAuthenticated ?? false))
        {
            // The script goes in the head. The stylesheet keeps its default placement.
            _resources
                .RegisterResource("script", "zenritra-content-studio-preview-bridge")
                .AtHead();
            _resources
                .RegisterResource("stylesheet", "zenritra-content-studio-preview-bridge");
        }

        // The rest of the pipeline always runs, whether or not resources were registered.
        return next();
    }

    public const string ContextKey = "ContentStudioPreviewBridge";
}
