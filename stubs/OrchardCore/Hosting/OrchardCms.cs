// Stand-in for Orchard Core's CMS host (OrchardCore.Application.Cms.Targets): finds the modules, enables the configured features and runs their startups in one tenant.
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using OrchardCore.ContentManagement;
using OrchardCore.CustomSettings.Services;
using OrchardCore.Data.Documents;
using OrchardCore.DisplayManagement;
using OrchardCore.Documents;
using OrchardCore.Environment.Shell;
using OrchardCore.Environment.Shell.Configuration;
using OrchardCore.Infrastructure.Html;
using OrchardCore.Locking.Distributed;
using OrchardCore.Modules;
using OrchardCore.Modules.Manifest;
using OrchardCore.RemoteManagement;
using OrchardCore.Security;
using OrchardCore.Settings;
using OrchardCore.Users;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class OrchardCmsServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the stand-in services, MVC with the module assemblies as application parts, Basic sign-in
        /// (default scheme and "Api") and permission checks, then runs ConfigureServices of each enabled feature's startups.
        /// </summary>
        public static IServiceCollection AddOrchardCms(this IServiceCollection services)
        {
            var configuration = GetConfiguration(services);
            var modules = OrchardModules.Find(AppContext.BaseDirectory);
            var startups = OrchardModules.GetEnabledStartups(modules, configuration.GetSection("OrchardCore:EnabledFeatures").Get<string[]>() ?? []);

            services.AddSingleton(new OrchardStartups(startups));
            services.AddContentManagementStandIn();
            services.AddDisplayStandIn();

            services.AddSingleton<ShellSettings>();
            services.AddSingleton<IShellConfiguration>(serviceProvider => new ShellConfiguration(serviceProvider.GetRequiredService<IConfiguration>()));
            services.AddSingleton<IShellReleaseManager, ShellReleaseManager>();
            services.TryAddSingleton(TimeProvider.System);
            services.AddSingleton<IClock, Clock>();
            services.AddSingleton<ISiteService, SiteService>();
            services.AddSingleton<ITimeZoneSelectListProvider, TimeZoneSelectListProvider>();
            services.AddScoped<CustomSettingsService>();
            services.AddSingleton<IDistributedLock, LocalLock>();
            services.AddSingleton<DocumentStorage>();
            services.AddScoped<IDocumentStore, DocumentStore>();
            services.AddScoped(typeof(IDocumentManager<>), typeof(DocumentManager<>));
            services.AddSingleton<IHtmlSanitizerService, HtmlSanitizerService>();
            services.AddDistributedMemoryCache();
            services.AddHttpContextAccessor();
            services.AddOptions<UserOptions>();

            services.AddAuthentication(BasicAuthenticationHandler.DefaultScheme)
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.DefaultScheme, null)
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.ApiScheme, null);
            services.AddAuthorization();
            services.AddSingleton<IAuthorizationHandler, PermissionHandler>();

            services.AddControllersWithViews().ConfigureApplicationPartManager(manager =>
            {
                foreach (var module in modules)
                {
                    foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(module.Assembly).GetApplicationParts(module.Assembly))
                    {
                        if (!manager.ApplicationParts.Any(existing => existing.GetType() == part.GetType() && existing.Name == part.Name))
                        {
                            manager.ApplicationParts.Add(part);
                        }
                    }
                }

                var stubs = new AssemblyPart(typeof(OrchardModules).Assembly);
                if (!manager.ApplicationParts.Any(existing => existing is AssemblyPart && existing.Name == stubs.Name))
                {
                    manager.ApplicationParts.Add(stubs);
                }
            });

            foreach (var startup in startups)
            {
                startup.ConfigureServices(services);
            }

            return services;
        }

        private static IConfiguration GetConfiguration(IServiceCollection services)
        {
            var descriptor = services.Last(descriptor => descriptor.ServiceType == typeof(IConfiguration));
            return (IConfiguration)(descriptor.ImplementationInstance
                ?? descriptor.ImplementationFactory!(new ServiceCollection().BuildServiceProvider()));
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class OrchardCoreApplicationBuilderExtensions
    {
        /// <summary>
        /// Adds static files (module files and /media/), routing, authentication and authorization, runs Configure of each enabled feature's
        /// startups and maps the MVC controllers (attribute routes and area routes).
        /// </summary>
        public static IApplicationBuilder UseOrchardCore(this IApplicationBuilder app)
        {
            // The startups add their middleware ahead of the host's static files, routing and sign-in.
            var routes = (IEndpointRouteBuilder)app;
            foreach (var startup in app.ApplicationServices.GetRequiredService<OrchardStartups>().Startups)
            {
                startup.Configure(app, routes, app.ApplicationServices);
            }

            app.UseDisplayStandIn();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            routes.MapRemoteManagementCapabilities();
            routes.MapControllers();
            routes.MapControllerRoute("areas", "{area:exists}/{controller}/{action}/{id?}");

            return app;
        }
    }
}

namespace OrchardCore.Modules
{
    internal sealed record OrchardStartups(IReadOnlyList<StartupBase> Startups);

    internal sealed record OrchardModule(Assembly Assembly, ModuleAttribute Module, IReadOnlyList<Manifest.FeatureAttribute> Features);

    internal static class OrchardModules
    {
        /// <summary>The assemblies in the folder that carry [assembly: Module], read from their metadata before loading.</summary>
        public static IReadOnlyList<OrchardModule> Find(string directory)
        {
            var modules = new List<OrchardModule>();
            foreach (var path in Directory.EnumerateFiles(directory, "*.dll"))
            {
                if (!HasModuleAttribute(path))
                {
                    continue;
                }

                var assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
                var module = assembly.GetCustomAttribute<ModuleAttribute>()!;
                modules.Add(new OrchardModule(assembly, module, assembly.GetCustomAttributes<Manifest.FeatureAttribute>().ToArray()));
            }

            return modules;
        }

        /// <summary>Enables the configured features plus their dependencies and answers the startups that belong to them.</summary>
        public static IReadOnlyList<StartupBase> GetEnabledStartups(IReadOnlyList<OrchardModule> modules, IEnumerable<string> enabledFeatures)
        {
            var features = modules.SelectMany(module => module.Features).GroupBy(feature => feature.Id, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.SelectMany(feature => feature.Dependencies).ToArray(), StringComparer.Ordinal);
            var enabled = new HashSet<string>(StringComparer.Ordinal);
            var pending = new Stack<string>(enabledFeatures);
            while (pending.TryPop(out var id))
            {
                if (enabled.Add(id) && features.TryGetValue(id, out var dependencies))
                {
                    foreach (var dependency in dependencies)
                    {
                        pending.Push(dependency);
                    }
                }
            }

            // The startups come back in the order their assemblies and types are found, with no
            // sorting by their Order value, unlike Orchard Core, which sorts startups by Order
            // before running them.
            return modules
                .SelectMany(module => module.Assembly.GetTypes()
                    .Where(type => !type.IsAbstract && typeof(StartupBase).IsAssignableFrom(type))
                    .Where(type => enabled.Contains(type.GetCustomAttribute<FeatureAttribute>()?.FeatureName ?? module.Module.Id)))
                .Select(type => (StartupBase)Activator.CreateInstance(type)!)
                .ToArray();
        }

        private static bool HasModuleAttribute(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                using var pe = new PEReader(stream);
                if (!pe.HasMetadata)
                {
                    return false;
                }

                var reader = pe.GetMetadataReader();
                if (!reader.IsAssembly)
                {
                    return false;
                }

                foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
                {
                    var constructor = reader.GetCustomAttribute(handle).Constructor;
                    var (name, ns) = constructor.Kind switch
                    {
                        HandleKind.MemberReference when reader.GetMemberReference((MemberReferenceHandle)constructor).Parent is { Kind: HandleKind.TypeReference } parent
                            => (reader.GetTypeReference((TypeReferenceHandle)parent) is var type ? (reader.GetString(type.Name), reader.GetString(type.Namespace)) : default),
                        HandleKind.MethodDefinition
                            => (reader.GetTypeDefinition(reader.GetMethodDefinition((MethodDefinitionHandle)constructor).GetDeclaringType()) is var type ? (reader.GetString(type.Name), reader.GetString(type.Namespace)) : default),
                        _ => default,
                    };
                    if (name == nameof(ModuleAttribute) && ns == typeof(ModuleAttribute).Namespace)
                    {
                        return true;
                    }
                }
            }
            catch (BadImageFormatException)
            {
            }

            return false;
        }
    }
}
