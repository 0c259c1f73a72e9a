/*
 * Adds one resource manifest to Orchard Core's resource options, defining a preview-bridge script
 * and two stylesheets by name, each mapped to a module-relative URL at version 1.0.0.
 */
using Microsoft.Extensions.Options;
using OrchardCore.ResourceManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.ResourceManagement;

public sealed class ResourceManagementOptionsConfiguration : IConfigureOptions<ResourceManagementOptions>
{
    /// <summary>
    /// Built once when the class is first used, so every Configure call adds this same instance
    /// instead of rebuilding it.
    /// </summary>
    private static readonly ResourceManifest Manifest = BuildManifest();

    public void Configure(ResourceManagementOptions options) => options.ResourceManifests.Add(Manifest);

    private static ResourceManifest BuildManifest()
    {
        var manifest = new ResourceManifest();

        manifest
            .DefineScript("zenritra-content-studio-preview-bridge")
            .SetUrl("~/ZenriTra.OrchardCore.ContentStudio.Api/Scripts/content-studio-preview-bridge.js")
            .SetVersion("1.0.0");
        manifest
            .DefineStyle("zenritra-content-studio-preview-bridge")
            .SetUrl("~/ZenriTra.OrchardCore.ContentStudio.Api/Styles/content-studio-preview-bridge.css")
            .SetVersion("1.0.0");
        // The second SetUrl argument is the debug URL; it matches the first, so debug and release
        // modes load the same file.
        manifest
            .DefineStyle("zenritra-content-studio-context-menu")
            .SetUrl(
                "~/ZenriTra.OrchardCore.ContentStudio.Api/Styles/content-studio-context-menu.css",
                "~/ZenriTra.OrchardCore.ContentStudio.Api/Styles/content-studio-context-menu.css")
            .SetVersion("1.0.0");

        return manifest;
    }
}
