/*
 * Immutable set of five boolean flags describing a content type.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record ContentTypeFlags(
    bool Creatable,
    bool Listable,
    bool Draftable,
    bool Versionable,
    bool Securable
);
