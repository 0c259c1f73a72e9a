// Stand-in for Orchard Core's time zone list (OrchardCore.Settings): the system's time zones as id and display name.
namespace OrchardCore.Settings;

public interface ITimeZoneSelectListProvider
{
    Task<IEnumerable<KeyValuePair<string, string>>> GetTimeZoneSelectListAsync();
}

internal sealed class TimeZoneSelectListProvider : ITimeZoneSelectListProvider
{
    public Task<IEnumerable<KeyValuePair<string, string>>> GetTimeZoneSelectListAsync()
        => Task.FromResult(TimeZoneInfo.GetSystemTimeZones()
            .Select(zone => new KeyValuePair<string, string>(zone.Id, zone.DisplayName)));
}
