// Stand-in for Orchard Core's content item index (OrchardCore.ContentManagement.Records): one row per stored version, queried through YesSql.
using YesSql.Indexes;

namespace OrchardCore.ContentManagement.Records;

/// <summary>
/// This stub has no PublishedUtc column, which Orchard's ContentItemIndex has.
/// </summary>
public class ContentItemIndex : MapIndex
{
    public string ContentItemId { get; set; } = null!;

    public string ContentItemVersionId { get; set; } = null!;

    public bool Latest { get; set; }

    public bool Published { get; set; }

    public string ContentType { get; set; } = null!;

    public DateTime? ModifiedUtc { get; set; }

    public DateTime? CreatedUtc { get; set; }

    public string Owner { get; set; } = null!;

    public string Author { get; set; } = null!;

    public string DisplayText { get; set; } = null!;
}

/// <summary>Maps each stored content item version to its index row.</summary>
internal sealed class ContentItemIndexProvider : IIndexProvider
{
    public IEnumerable<object> Map(object document)
    {
        if (document is ContentItem item)
        {
            yield return new ContentItemIndex
            {
                ContentItemId = item.ContentItemId,
                ContentItemVersionId = item.ContentItemVersionId,
                Latest = item.Latest,
                Published = item.Published,
                ContentType = item.ContentType,
                ModifiedUtc = item.ModifiedUtc,
                CreatedUtc = item.CreatedUtc,
                Owner = item.Owner,
                Author = item.Author,
                DisplayText = item.DisplayText,
            };
        }
    }
}
