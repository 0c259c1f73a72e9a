// Stand-in for Orchard Core's settings permissions (OrchardCore.Settings): the right to manage site settings groups.
using OrchardCore.Security.Permissions;

namespace OrchardCore.Settings;

public static class SettingsPermissions
{
    public static readonly Permission ManageGroupSettings = new("ManageGroupSettings", "Manage settings");
}
