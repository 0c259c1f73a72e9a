// Stand-in for the permissions of Orchard Core's Menu, Taxonomies, Admin and Autoroute features (OrchardCore.Menu, OrchardCore.Taxonomies, OrchardCore.Admin, OrchardCore.Autoroute).
using OrchardCore.Security.Permissions;

namespace OrchardCore.Menu
{
    public static class Permissions
    {
        public static readonly Permission ManageMenu = new("ManageMenu", "Manage menus");
    }
}

namespace OrchardCore.Taxonomies
{
    public static class Permissions
    {
        public static readonly Permission ManageTaxonomies = new("ManageTaxonomies", "Manage taxonomies");
    }
}

namespace OrchardCore.Admin
{
    public static class AdminPermissions
    {
        public static readonly Permission AccessAdminPanel = new("AccessAdminPanel", "Access the admin panel");
    }
}

namespace OrchardCore.Autoroute
{
    public static class AutoroutePermissions
    {
        public static readonly Permission SetHomepage = new("SetHomepage", "Set the homepage");
    }
}
