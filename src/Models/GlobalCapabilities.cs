/*
 * A set of site-wide flags covering content listing and creation, media, taxonomies, menus, admin,
 * settings and drafts.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record GlobalCapabilities(
    bool CanListContent,
    bool CanCreateContent,
    bool CanManageMedia,
    bool CanManageTaxonomies,
    bool CanManageMenus,
    bool CanAccessAdmin,
    bool CanManageSettings,
    bool CanSaveDrafts);
