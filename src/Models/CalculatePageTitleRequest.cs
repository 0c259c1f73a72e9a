namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

/// <summary>
/// Represents the request payload used to calculate a CMS page title.
/// </summary>
public sealed record CalculatePageTitleRequest(string? Title);
