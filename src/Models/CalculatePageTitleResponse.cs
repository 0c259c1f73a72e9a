/*
 * Immutable response carrying a single calculated page title string.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record CalculatePageTitleResponse(string Title);
