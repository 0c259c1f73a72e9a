using OrchardCore.ContentManagement;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;

namespace ZenriTra.OrchardCore.ContentStudio.Api.ViewModels;

/// <summary>The model of the <c>ContentStudioContextMenu</c> shape: the page's content item, if any, and the actions to show.</summary>
public class ContentStudioContextMenuViewModel
{
    public ContentItem? ContentItem { get; set; }

    /// <summary>
    /// Starts empty rather than null; an empty list means there are no actions to show.
    /// </summary>
    public IReadOnlyList<ContentStudioContextMenuAction> Actions { get; set; } = [];
}
