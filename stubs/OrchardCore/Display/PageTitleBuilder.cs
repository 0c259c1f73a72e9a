// Stand-in for Orchard Core's page title builder (OrchardCore.DisplayManagement.Title): title segments ordered by position and joined by a separator.
using Microsoft.AspNetCore.Html;

namespace OrchardCore.DisplayManagement.Title;

public interface IPageTitleBuilder
{
    void Clear();

    void AddSegment(IHtmlContent titlePart, string position);

    IHtmlContent GenerateTitle(IHtmlContent? separator = null);
}

/// <summary>
/// Unlike Orchard Core's builder, this one has no fixed title that overrides the segments, so the
/// title is always the joined segments.
/// </summary>
internal sealed class PageTitleBuilder : IPageTitleBuilder
{
    private static readonly HtmlString DefaultSeparator = new(" - ");
    private readonly List<(IHtmlContent Segment, string Position)> _segments = [];

    public void Clear() => _segments.Clear();

    public void AddSegment(IHtmlContent titlePart, string position) => _segments.Add((titlePart, position));

    public IHtmlContent GenerateTitle(IHtmlContent? separator = null)
    {
        var title = new HtmlContentBuilder();
        var first = true;
        foreach (var (segment, _) in _segments.OrderBy(segment => segment.Position, FlatPositionComparer.Instance))
        {
            if (!first)
            {
                title.AppendHtml(separator ?? DefaultSeparator);
            }

            title.AppendHtml(segment);
            first = false;
        }

        return title;
    }
}
