// Stand-in for CrestApps' template service (CrestApps.Core.Templates.Services): renders the template with a given id from all template providers as Liquid (Fluid).
using CrestApps.Core.Templates.Providers;
using Fluid;

namespace CrestApps.Core.Templates.Services;

public interface ITemplateService
{
    Task<string> RenderAsync(string id, IDictionary<string, object> arguments, CancellationToken cancellationToken = default);
}

internal sealed class LiquidTemplateService(IEnumerable<ITemplateProvider> providers) : ITemplateService
{
    private static readonly FluidParser Parser = new();

    public async Task<string> RenderAsync(string id, IDictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        foreach (var provider in providers)
        {
            var template = (await provider.GetTemplatesAsync(cancellationToken))
                .FirstOrDefault(candidate => candidate.Id == id);
            if (template is null)
            {
                continue;
            }

            if (!Parser.TryParse(template.Content, out var fluidTemplate, out var error))
            {
                throw new InvalidOperationException($"The template '{id}' is not valid Liquid: {error}");
            }

            var context = new TemplateContext();
            foreach (var (name, value) in arguments)
            {
                context.SetValue(name, value);
            }

            return await fluidTemplate.RenderAsync(context);
        }

        throw new InvalidOperationException($"No template provider supplies the template '{id}'.");
    }
}
