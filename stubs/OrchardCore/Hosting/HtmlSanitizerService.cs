// Stand-in for Orchard Core's HTML sanitizer service (OrchardCore.Infrastructure.Html): sanitizes with the HtmlSanitizer package.
using Ganss.Xss;

namespace OrchardCore.Infrastructure.Html;

public interface IHtmlSanitizerService
{
    string Sanitize(string html);
}

internal sealed class HtmlSanitizerService : IHtmlSanitizerService
{
    private readonly HtmlSanitizer _sanitizer = new();

    public string Sanitize(string html) => _sanitizer.Sanitize(html);
}
