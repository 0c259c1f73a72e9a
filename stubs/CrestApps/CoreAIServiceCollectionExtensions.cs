// Stand-in for CrestApps' AI service registration (CrestApps.Core.AI): registers the template parser and the template service the module renders its prompt with.
using CrestApps.Core.Templates.Parsing;
using CrestApps.Core.Templates.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CrestApps.Core.AI;

public static class CoreAIServiceCollectionExtensions
{
    public static IServiceCollection AddCoreAIServices(this IServiceCollection services)
    {
        services.TryAddSingleton<ITemplateParser, FrontMatterTemplateParser>();
        services.TryAddScoped<ITemplateService, LiquidTemplateService>();
        return services;
    }
}
