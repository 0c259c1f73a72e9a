using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using OrchardCore.Modules;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Middleware;

/// <summary>
/// Allows cross-origin (CORS) reads of font files served from module static
/// files. CSS <c>@font-face</c> referenced from an iframe whose origin differs
/// from the host page requires the font response to carry
/// <c>Access-Control-Allow-Origin</c>.
/// </summary>
internal sealed class PreviewFontCorsMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IModuleStaticFileProvider _files;

    public PreviewFontCorsMiddleware(RequestDelegate next, IModuleStaticFileProvider files)
    {
        _next = next;
        _files = files;
    }

    public Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path.Value;
        // Upper-casing lets ".woff" and ".WOFF" match alike. A path without an extension gives an
        // empty string, which matches nothing.
        var extension = Path.GetExtension(path)?.ToUpperInvariant();
        var isGet = HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method);
        var isFont = extension is ".WOFF" or ".WOFF2" or ".TTF" or ".OTF";

        // Only font files that exist among the module static files get the header. Other requests
        // pass through untouched.
        if (isGet && isFont && _files.GetFileInfo(path!).Exists)
        {
            // The callback runs when the response starts, because the status code is known only
            // after the later middleware has run.
            context.Response.OnStarting(() =>
            {
                switch (context.Response.StatusCode)
                {
                    case StatusCodes.Status200OK:
                    case StatusCodes.Status206PartialContent:
                    case StatusCodes.Status304NotModified:
                        // TryAdd keeps any Access-Control-Allow-Origin value already set. Error
                        // statuses get no header.
                        context.Response.Headers.TryAdd(HeaderNames.AccessControlAllowOrigin, "*");
                        break;
                }

                return Task.CompletedTask;
            });
        }

        return _next(context);
    }
}
