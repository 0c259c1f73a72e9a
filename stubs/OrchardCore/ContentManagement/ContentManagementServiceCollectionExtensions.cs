// Stand-in for Orchard Core's content management registration (OrchardCore.ContentManagement): registers the content stand-in and YesSql, and imports the recipes' Content step at start.
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OrchardCore.Autoroute.Core.Indexes;
using OrchardCore.ContentFields.Settings;
using OrchardCore.ContentManagement.Handlers;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Records;
using OrchardCore.Lists.Services;
using OrchardCore.PublishLater.Indexes;
using OrchardCore.Title.Handlers;
using YesSql;
using YesSql.Indexes;

namespace OrchardCore.ContentManagement;

internal static class ContentManagementServiceCollectionExtensions
{
    internal static IServiceCollection AddContentManagementStandIn(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton<IIndexProvider, ContentItemIndexProvider>();
        services.AddSingleton<IIndexProvider, AutoroutePartIndexProvider>();
        services.AddSingleton<IIndexProvider, PublishLaterPartIndexProvider>();
        services.AddSingleton<Store>();
        services.AddScoped<YesSql.ISession, Session>();

        services.AddSingleton<RecipeFiles>();
        services.AddSingleton<IContentDefinitionManager, ContentDefinitionManager>();
        services.AddSingleton<ITypeActivatorFactory<ContentPart>, ContentPartActivatorFactory>();
        services.AddScoped<IContentPartHandlerResolver, ContentPartHandlerResolver>();
        services.AddScoped<IContentPartHandler, TitlePartHandler>();
        services.AddScoped<IContentHandler, RequiredFieldsHandler>();
        services.AddScoped<IContentManagerSession, ContentManagerSession>();
        services.AddScoped<ContentManager>();
        services.AddScoped<IContentManager>(serviceProvider => serviceProvider.GetRequiredService<ContentManager>());

        services.AddScoped<IContentPickerResultProvider, DefaultContentPickerResultProvider>();
        services.AddScoped<IUserPickerResultProvider, DefaultUserPickerResultProvider>();
        services.AddScoped<IContainerService, ContainerService>();

        services.AddHostedService<ContentImportService>();
        return services;
    }
}

/// <summary>At start, imports the items of every recipe's Content step through the content handlers' import events.</summary>
internal sealed class ContentImportService(IServiceScopeFactory scopeFactory, RecipeFiles recipes) : IHostedService
{
    /// <summary>
    /// This stub imports the items of every recipe's Content step on each start of the host;
    /// Orchard Core imports a recipe's content only when that recipe is executed, for example at
    /// tenant setup.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var items = recipes.GetSteps("Content")
            .SelectMany(step => step["data"]?.AsArray() ?? [])
            .Select(node => node.Deserialize<ContentItem>(JOptions.Default)!)
            .ToArray();
        if (items.Length == 0)
        {
            return;
        }

        await using var scope = scopeFactory.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<ContentManager>().ImportAsync(items);
        await scope.ServiceProvider.GetRequiredService<YesSql.ISession>().SaveChangesAsync();
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
