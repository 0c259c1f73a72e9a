// Stand-in for Orchard Core's layout accessor (OrchardCore.DisplayManagement.Layout): the request's one layout shape, whose zones the layout view renders.
using OrchardCore.DisplayManagement.Zones;

namespace OrchardCore.DisplayManagement.Layout;

public interface ILayoutAccessor
{
    Task<ZoneHolding> GetLayoutAsync();
}

internal sealed class LayoutAccessor : ILayoutAccessor
{
    private ZoneHolding? _layout;

    public Task<ZoneHolding> GetLayoutAsync()
        => Task.FromResult(_layout ??= new ZoneHolding { ShapeType = "Layout" });
}
