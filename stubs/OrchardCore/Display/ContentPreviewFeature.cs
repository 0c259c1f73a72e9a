// Stand-in for Orchard Core's content preview feature (OrchardCore.ContentPreview): the request feature that marks a request as rendering a preview.
namespace OrchardCore.ContentPreview;

public sealed class ContentPreviewFeature
{
    public static readonly ContentPreviewFeature Instance = new();
}
