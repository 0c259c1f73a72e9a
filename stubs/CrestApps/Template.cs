// Stand-in for CrestApps' template model (CrestApps.Core.Templates.Models): an identified template body with its front-matter metadata.
namespace CrestApps.Core.Templates.Models;

public sealed class Template
{
    public string Id { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public IReadOnlyDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

    public string Source { get; set; } = string.Empty;
}
