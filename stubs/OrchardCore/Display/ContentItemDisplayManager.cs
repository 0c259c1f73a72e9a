// Stand-in for Orchard Core's content item display manager (OrchardCore.ContentManagement.Display): builds the "Content" shape of an item, rendered by the view named "Content".
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.DisplayManagement.Shapes;

namespace OrchardCore.ContentManagement.Display;

public interface IContentItemDisplayManager
{
    Task<Shape> BuildDisplayAsync(ContentItem contentItem, IUpdateModel updater, string displayType);
}

internal sealed class ContentItemDisplayManager : IContentItemDisplayManager
{
    public Task<Shape> BuildDisplayAsync(ContentItem contentItem, IUpdateModel updater, string displayType)
        => Task.FromResult(new Shape { ShapeType = "Content", Model = new ContentDisplay(contentItem, displayType) });
}

/// <summary>The model of the "Content" shape: the item and the display type it is shown in.</summary>
internal sealed record ContentDisplay(ContentItem ContentItem, string DisplayType);
