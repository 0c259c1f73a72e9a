// Stand-in for Orchard Core's media permissions (OrchardCore.Media): managing media, and managing the media folders (which implies managing media).
using OrchardCore.Security.Permissions;

namespace OrchardCore.Media;

public static class MediaPermissions
{
    public static readonly Permission ManageMediaFolder = new("ManageMediaFolder", "Manage all media folders");

    public static readonly Permission ManageMedia = new("ManageMedia", "Manage media", [ManageMediaFolder]);
}
