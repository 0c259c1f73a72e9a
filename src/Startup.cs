/*
 * Registers the Content Studio feature's services in the tenant's container and adds one
 * middleware to the tenant's request pipeline. Most services are scoped, so each request gets its
 * own instances. The feedback rate limiter, the AI proposal store and the content type provider
 * are singletons, so they live as long as the tenant. Global MVC filters, two authorization
 * policies built on Orchard permissions, a content handler and a resource options configuration
 * connect the feature to Orchard and ASP.NET Core.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using OrchardCore.ContentManagement.Handlers;
using OrchardCore.Modules;
using OrchardCore.ResourceManagement;
using OrchardCore.Security;
using ZenriTra.OrchardCore.ContentStudio.Api.AI;
using ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;
using ZenriTra.OrchardCore.ContentStudio.Api.Feedback;
using ZenriTra.OrchardCore.ContentStudio.Api.Filters;
using ZenriTra.OrchardCore.ContentStudio.Api.Handlers;
using ZenriTra.OrchardCore.ContentStudio.Api.Middleware;
using ZenriTra.OrchardCore.ContentStudio.Api.ResourceManagement;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using ZenriTra.OrchardCore.ContentStudio.Core.Feedback;
using ZenriTra.OrchardCore.ContentStudio.Core.Permissions;

namespace ZenriTra.OrchardCore.ContentStudio.Api;

/// <summary>
/// Starts the main Content Studio feature: the API services, the assistant, the authorization
/// policies, the Orchard hooks and the module resources.
/// </summary>
public sealed class Startup : StartupBase
{
    public override void ConfigureServices(IServiceCollection services)
    {
        // Scoped registrations give each request its own instance, so per-request state is not
        // shared between requests, such as the published and scheduled id sets the list service
        // loads.
        services.AddScoped<IContentStudioContentAuthorizationService, ContentStudioContentAuthorizationService>();
        services.AddScoped<IContentStudioCollectionService, ContentStudioCollectionService>();
        services.AddScoped<IContentStudioContentCommandService, ContentStudioContentCommandService>();
        services.AddScoped<IContentStudioContentListService, ContentStudioContentListService>();
        services.AddScoped<IContentStudioContentItemProjectionService, ContentStudioContentItemProjectionService>();
        services.AddScoped<IContentStudioContentMutationService, ContentStudioContentMutationService>();
        services.AddScoped<IContentStudioContentVersionService, ContentStudioContentVersionService>();
        services.AddScoped<IContentStudioContentGraph, ContentStudioContentGraph>();
        services.AddScoped<IContentStudioFieldContextResolver, ContentStudioFieldContextResolver>();
        services.AddScoped<IContentStudioSchemaService, ContentStudioSchemaService>();
        services.AddScoped<IContentStudioExtensionCatalog, ContentStudioExtensionCatalog>();
        services.AddScoped<IContentStudioSettingsService, ContentStudioSettingsService>();
        services.AddScoped<IContentStudioHomepageService, ContentStudioHomepageService>();
        services.AddScoped<IContentStudioMenuDependencyService, ContentStudioMenuDependencyService>();
        services.AddScoped<IContentStudioAttachedMediaService, ContentStudioAttachedMediaService>();
        // Both providers are registered under one interface, so code that resolves IEnumerable of
        // it receives both, in this order.
        services.AddScoped<IContentStudioContextMenuActionProvider, OpenContentStudioContextMenuActionProvider>();
        services.AddScoped<IContentStudioContextMenuActionProvider, EditInContentStudioContextMenuActionProvider>();
        // Registered under its concrete type and scoped, so anything it caches lasts only one
        // request.
        services.AddScoped<ContentStudioPreviewCache>();
        services.AddScoped<IContentStudioFeedbackSink, ContentStudioDocumentFeedbackSink>();
        // A singleton, so any state it keeps is shared by every request of the tenant for the
        // tenant's lifetime.
        services.AddSingleton<ContentStudioFeedbackRateLimiter>();
        // TryAdd leaves an IContentTypeProvider that was registered earlier in place, so that
        // registration wins over this default.
        services.TryAddSingleton<IContentTypeProvider, FileExtensionContentTypeProvider>();

        // A singleton, so anything stored in it outlives the request that stored it and is
        // reachable from the scoped AI services of later requests.
        services.AddSingleton<ContentStudioAiProposalStore>();
        services.AddScoped<ContentStudioAuthoringService>();
        services.AddScoped<IContentStudioAiService, ContentStudioAiService>();
        services.AddContentStudioAiRuntime();

        // Joins the other IContentHandler registrations that the content manager runs around each
        // content operation.
        services.AddScoped<IContentHandler, ContentStudioImportedTitlesHandler>();
        // Transient options configuration: the options system applies it when it builds
        // ResourceManagementOptions.
        services.AddTransient<IConfigureOptions<ResourceManagementOptions>, ResourceManagementOptionsConfiguration>();
        services.Configure<MvcOptions>(options =>
        {
            // The module's request models were written without nullable annotations: a missing value is not an error.
            options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
            // Filters added to MvcOptions are global, so they run for every MVC action in the
            // tenant, not only for the module's own controllers.
            options.Filters.Add<ContentStudioContextMenuFilter>();
            options.Filters.Add<ContentStudioPreviewBridgeFilter>();
        });
        services.AddAuthorization(options =>
        {
            // Each policy has two requirements that must both pass: an authenticated user and the
            // named Orchard permission. An anonymous user therefore fails, even if anonymous users
            // hold the permission.
            options.AddPolicy("UseContentStudio", policy => policy
                .RequireAuthenticatedUser()
                .AddRequirements(new PermissionRequirement(ContentStudioPermissions.UseContentStudio)));
            options.AddPolicy("UseContentStudioAI", policy => policy
                .RequireAuthenticatedUser()
                .AddRequirements(new PermissionRequirement(ContentStudioPermissions.UseContentStudioAI)));
        });
    }

    /// <summary>
    /// The middleware joins this tenant's pipeline and so sees this tenant's requests. Its position
    /// among other middleware depends on when Orchard calls this Configure.
    /// </summary>
    public override void Configure(IApplicationBuilder app, IEndpointRouteBuilder routes, IServiceProvider serviceProvider)
        => app.UseMiddleware<PreviewFontCorsMiddleware>();
}
