// Stand-in for Orchard Core's list container service (OrchardCore.Lists.Services): the next order number of items contained in a list.
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Records;
using OrchardCore.Lists.Models;

namespace OrchardCore.Lists.Services;

public interface IContainerService
{
    Task<int> GetNextOrderNumberAsync(string contentItemId);
}

/// <summary>One more than the highest order among the latest items whose ContainedPart points at the list.</summary>
internal sealed class ContainerService(YesSql.ISession session) : IContainerService
{
    public async Task<int> GetNextOrderNumberAsync(string contentItemId)
    {
        var items = await session.Query<ContentItem, ContentItemIndex>().Where(index => index.Latest).ListAsync();
        var orders = items
            .Select(item => item.As<ContainedPart>())
            .Where(part => part is not null && part.ListContentItemId == contentItemId)
            .Select(part => part!.Order)
            .ToArray();
        return orders.Length == 0 ? 0 : orders.Max() + 1;
    }
}
