// Stand-in for CrestApps' template provider contract (CrestApps.Core.Templates.Providers): a source of templates the template service renders by id.
using CrestApps.Core.Templates.Models;

namespace CrestApps.Core.Templates.Providers;

public interface ITemplateProvider
{
    Task<IReadOnlyList<Template>> GetTemplatesAsync(CancellationToken cancellationToken = default);
}
