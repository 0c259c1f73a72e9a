// Stand-in for Orchard Core's clock (OrchardCore.Modules): the current UTC time.
namespace OrchardCore.Modules;

public interface IClock
{
    DateTime UtcNow { get; }
}

internal sealed class Clock(TimeProvider timeProvider) : IClock
{
    public DateTime UtcNow => timeProvider.GetUtcNow().UtcDateTime;
}
