/*
 * Immutable record of six per-type capability booleans, without explicit JSON names.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record TypeCapabilities(
    bool CanList,
    bool CanView,
    bool CanCreate,
    bool CanEdit,
    bool CanPublish,
    bool CanDelete
);
