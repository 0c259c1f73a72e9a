// Stand-in for Orchard Core's model updater accessor (OrchardCore.DisplayManagement.ModelBinding): the request's model updater handed to display drivers.
namespace OrchardCore.DisplayManagement.ModelBinding;

/// <summary>What display building may update models through; the plain renderer updates nothing.</summary>
public interface IUpdateModel;

public interface IUpdateModelAccessor
{
    IUpdateModel ModelUpdater { get; }
}

internal sealed class UpdateModelAccessor : IUpdateModelAccessor
{
    public IUpdateModel ModelUpdater { get; } = new RequestModelUpdater();

    private sealed class RequestModelUpdater : IUpdateModel;
}
