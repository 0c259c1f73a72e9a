/*
 * Immutable records pairing each menu's content item id and display text with a hide flag.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record ContentMenuDependency(
    string ContentItemId,
    string DisplayText,
    bool HidesWhenUnpublished
);

public sealed record ContentMenuDependenciesResponse(IReadOnlyList<ContentMenuDependency> Menus);
