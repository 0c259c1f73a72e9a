// Stand-in for Orchard Core's zone holding shape (OrchardCore.DisplayManagement.Zones): a shape, such as the layout, with named zones created on first use.
using OrchardCore.DisplayManagement.Shapes;

namespace OrchardCore.DisplayManagement.Zones;

public class ZoneHolding : Shape
{
    public ZoneCollection Zones { get; } = new();
}

public sealed class ZoneCollection
{
    private readonly List<(string Name, Shape Zone)> _zones = [];

    public Shape this[string name]
    {
        get
        {
            var existing = _zones.FirstOrDefault(zone => zone.Name == name).Zone;
            if (existing is not null)
            {
                return existing;
            }

            var zone = new Shape { ShapeType = "Zone" };
            _zones.Add((name, zone));
            return zone;
        }
    }

    /// <summary>The zones in the order they were first used.</summary>
    internal IEnumerable<(string Name, Shape Zone)> All => _zones;
}
