/*
 * Pairs a content item with a mutable list that handlers fill with context-menu actions.
 */
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed class ContentStudioContextMenuActionContext(ContentItem contentItem)
{
    public ContentItem ContentItem { get; } = contentItem;
    public IList<ContentStudioContextMenuAction> Actions { get; } = [];
}
