// Stand-in for CrestApps' OpenAI provider registration (CrestApps.Core.AI.OpenAI): the module builds its own OpenAI chat clients, so nothing it calls is registered here.
using Microsoft.Extensions.DependencyInjection;

namespace CrestApps.Core.AI.OpenAI;

public static class CoreAIOpenAIServiceCollectionExtensions
{
    /// <summary>
    /// Adds nothing here, unlike CrestApps' call, which registers its OpenAI provider services.
    /// </summary>
    public static IServiceCollection AddCoreAIOpenAI(this IServiceCollection services) => services;
}
