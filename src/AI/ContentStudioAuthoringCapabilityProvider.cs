/*
 * Advertises one fixed remote-management capability, the preview-first authoring descriptor at
 * version 1.0, returning the same single-item list from every call.
 */
using OrchardCore.RemoteManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

internal sealed class ContentStudioAuthoringCapabilityProvider : IRemoteManagementCapabilityProvider
{
    public ValueTask<IEnumerable<RemoteManagementCapability>> GetCapabilitiesAsync() =>
        ValueTask.FromResult<IEnumerable<RemoteManagementCapability>>([new RemoteManagementCapability
        {
            Id = "content-studio-authoring",
            DisplayName = "Content Studio preview-first authoring",
            Version = "1.0",
        }]);
}
