// Stand-in for Orchard Core's module startup base class (OrchardCore.Modules): each enabled feature's startup registers services and maps endpoints.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace OrchardCore.Modules;

/// <summary>
/// Unlike Orchard Core's StartupBase, this has no Order to sort startups.
/// </summary>
public abstract class StartupBase
{
    public virtual void ConfigureServices(IServiceCollection services)
    {
    }

    public virtual void Configure(IApplicationBuilder app, IEndpointRouteBuilder routes, IServiceProvider serviceProvider)
    {
    }
}
