// Stand-in for Orchard Core's display, resource, media and static-file services (OrchardCore.DisplayManagement and friends): registers them and serves /media/ and module static files.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.Compilation;
using Microsoft.AspNetCore.Razor.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using OrchardCore.ContentManagement.Display;
using OrchardCore.DisplayManagement.Layout;
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.DisplayManagement.Title;
using OrchardCore.Liquid;
using OrchardCore.Media;
using OrchardCore.Media.Services;
using OrchardCore.Modules;
using OrchardCore.ResourceManagement;

namespace OrchardCore.DisplayManagement;

internal static class DisplayStandIn
{
    internal static IServiceCollection AddDisplayStandIn(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton<IShapeFactory, ShapeFactory>();
        services.AddScoped<ILayoutAccessor, LayoutAccessor>();
        services.AddScoped<IUpdateModelAccessor, UpdateModelAccessor>();
        services.AddScoped<IPageTitleBuilder, PageTitleBuilder>();
        services.AddScoped<IContentItemDisplayManager, ContentItemDisplayManager>();
        services.AddScoped<ILiquidTemplateManager, LiquidTemplateManager>();
        services.AddScoped<ResourceManager>();
        services.AddScoped<IResourceManager>(serviceProvider => serviceProvider.GetRequiredService<ResourceManager>());
        services.AddSingleton<IConfigureOptions<ResourceManagementOptions>, HostResourceManagementOptionsConfiguration>();
        services.AddSingleton<IModuleStaticFileProvider, ModuleStaticFileProvider>();

        services.AddSingleton<MediaFileStore>();
        services.AddSingleton<IMediaFileStore>(serviceProvider => serviceProvider.GetRequiredService<MediaFileStore>());
        services.AddSingleton<IMediaNameNormalizerService, MediaNameNormalizerService>();
        services.AddSingleton(serviceProvider => new AttachedMediaFieldFileService(serviceProvider.GetRequiredService<MediaFileStore>()));
        services.TryAddSingleton<IContentTypeProvider, FileExtensionContentTypeProvider>();

        // The stand-in's views live under Display/Razor/ and are served at the app-relative paths Orchard has them at;
        // shape views (a shape is displayed through the view named like its type) may sit directly in Views/.
        services.AddMvcCore().ConfigureApplicationPartManager(manager => manager.FeatureProviders.Add(new StandInViewsFeatureProvider()));
        services.Configure<RazorViewEngineOptions>(options =>
        {
            options.ViewLocationFormats.Add("/Views/{0}" + RazorViewEngine.ViewExtension);
            options.AreaViewLocationFormats.Add("/Views/{0}" + RazorViewEngine.ViewExtension);
        });

        return services;
    }

    /// <summary>Serves the module static files (and the host's assets) at /&lt;AssemblyName&gt;/... and the media folder at /media/.</summary>
    internal static IApplicationBuilder UseDisplayStandIn(this IApplicationBuilder app)
    {
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = app.ApplicationServices.GetRequiredService<IModuleStaticFileProvider>(),
        });
        // Media is served as plain static files, so query strings such as resize options are
        // ignored, unlike Orchard Core's media module, which resizes images through ImageSharp.
        app.UseStaticFiles(new StaticFileOptions
        {
            RequestPath = MediaFileStore.PublicPath,
            FileProvider = new PhysicalFileProvider(app.ApplicationServices.GetRequiredService<MediaFileStore>().Root),
        });

        return app;
    }

    /// <summary>
    /// Only font-awesome is defined here, pointing at the host's small stylesheet with no CDN copy;
    /// Orchard Core's resources module defines many resources, Font Awesome among them with CDN
    /// addresses.
    /// </summary>
    private sealed class HostResourceManagementOptionsConfiguration : IConfigureOptions<ResourceManagementOptions>
    {
        public void Configure(ResourceManagementOptions options)
        {
            var manifest = new ResourceManifest();
            manifest
                .DefineStyle("font-awesome")
                .SetUrl($"~/{ModuleStaticFileProvider.HostAssetsPath}/Styles/font-awesome.css");
            options.ResourceManifests.Add(manifest);
        }
    }

    private sealed class StandInViewsFeatureProvider : IApplicationFeatureProvider<ViewsFeature>
    {
        private const string Root = "/OrchardCore/Display/Razor";

        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ViewsFeature feature)
        {
            foreach (var item in new RazorCompiledItemLoader().LoadItems(typeof(DisplayStandIn).Assembly))
            {
                if (item.Identifier.StartsWith(Root + "/", StringComparison.OrdinalIgnoreCase))
                {
                    feature.ViewDescriptors.Add(new CompiledViewDescriptor(item) { RelativePath = item.Identifier[Root.Length..] });
                }
            }
        }
    }
}
