/*
 * Registers the assistant runtime: the CrestApps core and OpenAI services, the embedded prompt
 * template, a system clock, a scoped token budget, and both scoped runtimes, which are exposed
 * through the selector as IContentStudioAiRuntime.
 */
using CrestApps.Core.AI;
using CrestApps.Core.AI.OpenAI;
using CrestApps.Core.Templates.Providers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

public static class ContentStudioAiRuntimeServiceCollectionExtensions
{
    public static IServiceCollection AddContentStudioAiRuntime(this IServiceCollection services)
    {
        // Register CrestApps' OpenAI-compatible defaults first, then add the
        // assistant template provider loaded from this assembly.
        services.AddCoreAIServices().AddCoreAIOpenAI();
        services.AddSingleton<ITemplateProvider, ContentStudioAiTemplateProvider>();
        // The TryAdd calls keep any registration made earlier, so a host can register its own
        // factory, clock, budget or runtime before calling this method.
        services.TryAddSingleton<IOpenAiResponsesChatClientFactory, OpenAiResponsesChatClientFactory>();
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddScoped<IContentStudioAiTokenBudget, ContentStudioAiTokenBudget>();
        services.TryAddScoped<CrestAppsContentStudioAiRuntime>();
        services.TryAddScoped<OpenAiResponsesContentStudioAiRuntime>();
        services.TryAddScoped<IContentStudioAiRuntime, ContentStudioAiRuntimeSelector>();
        return services;
    }
}
