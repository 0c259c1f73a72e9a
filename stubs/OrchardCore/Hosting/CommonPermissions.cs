// Stand-in for Orchard Core's content permissions (OrchardCore.Contents): the permissions the module checks on content items.
using OrchardCore.Security.Permissions;

namespace OrchardCore.Contents;

public static class CommonPermissions
{
    public static readonly Permission PublishContent = new("PublishContent", "Publish or unpublish content");
    public static readonly Permission EditContent = new("EditContent", "Edit content", [PublishContent]);
    public static readonly Permission DeleteContent = new("DeleteContent", "Delete content");
    public static readonly Permission CloneContent = new("CloneContent", "Clone content", [EditContent]);
    public static readonly Permission PreviewContent = new("PreviewContent", "Preview content", [EditContent]);
    public static readonly Permission ViewContent = new("ViewContent", "View content", [EditContent, PreviewContent]);
    public static readonly Permission ListContent = new("ListContent", "List content", [EditContent]);
}
