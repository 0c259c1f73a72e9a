namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

/// <summary>
/// Content-item types the current user may browse in the Studio: those viewable
/// in full and those viewable only for the user's own items.
/// </summary>
public sealed record ContentStudioViewableContentTypes(
    IReadOnlyCollection<string> All,
    IReadOnlyCollection<string> Own);
