// Stand-in for Orchard Core's shape (OrchardCore.DisplayManagement.Shapes): a named piece of display with a model and child items kept in position order.
using OrchardCore.DisplayManagement;

namespace OrchardCore.DisplayManagement.Shapes;

public class Shape
{
    private readonly List<(object Item, string Position)> _items = [];

    /// <summary>The shape type; the renderer displays a shape through the view named like it.</summary>
    internal string ShapeType { get; init; } = string.Empty;

    /// <summary>The model handed to the shape's view.</summary>
    internal object? Model { get; init; }

    /// <summary>The child items in position order (the order of adding for equal positions).</summary>
    internal IEnumerable<object> Items => _items
        .OrderBy(item => item.Position, FlatPositionComparer.Instance)
        .Select(item => item.Item);

    public Task AddAsync(object item, string position)
    {
        _items.Add((item, position ?? string.Empty));
        return Task.CompletedTask;
    }
}
