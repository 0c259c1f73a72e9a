/*
 * Serves the HTML shell page that boots the Content Studio front end. The entry script and
 * stylesheet names are read once from an embedded asset manifest. Index builds the page from those
 * names, the request's path base and a locally rendered Font Awesome link, and it passes the API
 * location to the front end in a meta tag.
 */
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.ResourceManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

[Authorize(Policy = "UseContentStudio")]
public sealed class StudioController : Controller
{
    /// <summary>
    /// Initialized once per type, so any exception from LoadAssets surfaces as a
    /// TypeInitializationException the first time the controller is used.
    /// </summary>
    private static readonly StudioAssets Assets = LoadAssets();
    private readonly IResourceManager resources;

    public StudioController(IResourceManager resources)
    {
        this.resources = resources;
    }

    [HttpGet("content-studio")]
    public IActionResult Index()
    {
        var encoder = HtmlEncoder.Default;
        // PathBase is empty when the app runs at the root; under a base such as /site, asset URLs
        // become /site/ZenriTra.OrchardCore.ContentStudio.Api/...
        var pathBase = encoder.Encode(Request.PathBase.Value ?? string.Empty);
        var assetBase = $"{pathBase}/ZenriTra.OrchardCore.ContentStudio.Api";
        var script = encoder.Encode($"{assetBase}/{Assets.Script}");
        var stylesheet = encoder.Encode($"{assetBase}/{Assets.Stylesheet}");
        // UseCdn(false) keeps the stylesheet served from the site itself, and the rendered link
        // tag is captured in the writer for the head below.
        var fontAwesome = resources.RegisterResource("stylesheet", "font-awesome").UseCdn(false);
        using var fontAwesomeLink = new StringWriter();
        resources.RenderLocalStyle(fontAwesome, fontAwesomeLink);

        return Content($$"""
            <!doctype html>
            <html lang="en">
              <head>
                <meta charset="UTF-8" />
                <meta name="viewport" content="width=device-width, initial-scale=1.0" />
                <meta name="color-scheme" content="light" />
                <meta name="content-studio-api" content="{{pathBase}}/api/content-studio/v1" />
                <title>Content Studio</title>
                <link rel="icon" href="{{assetBase}}/favicon.svg" />
                <link rel="stylesheet" href="{{stylesheet}}" />
                {{fontAwesomeLink}}
              </head>
              <body>
                <div id="app"></div>
                <script type="module" src="{{script}}"></script>
              </body>
            </html>
            """, "text/html; charset=utf-8");
    }

    private static StudioAssets LoadAssets()
    {
        var assembly = typeof(StudioController).Assembly;
        // Single throws unless exactly one embedded resource ends with the manifest suffix, so a
        // missing or duplicated manifest fails on first use.
        var manifestName = assembly
            .GetManifestResourceNames()
            .Single(name => name.EndsWith(".wwwroot>asset-manifest.json", StringComparison.Ordinal));
        using var manifestStream = assembly.GetManifestResourceStream(manifestName)
            ?? throw new InvalidOperationException("The Content Studio asset manifest is missing.");
        using var manifest = JsonDocument.Parse(manifestStream);
        // Exactly one manifest entry must be flagged isEntry, and GetBoolean throws if that flag
        // is not a JSON boolean.
        var entry = manifest.RootElement.EnumerateObject()
            .Select(property => property.Value)
            .Single(value => value.TryGetProperty("isEntry", out var entryProperty) && entryProperty.GetBoolean());
        var script = entry.GetProperty("file").GetString();
        // Only the entry's first CSS file is used; First throws if the css array is empty.
        var stylesheet = entry.GetProperty("css").EnumerateArray().First().GetString();
        return !string.IsNullOrWhiteSpace(script) && !string.IsNullOrWhiteSpace(stylesheet)
            ? new StudioAssets(script, stylesheet)
            : throw new InvalidOperationException("The Content Studio asset manifest is invalid.");
    }

    private sealed record StudioAssets(string Script, string Stylesheet);
}
