/*
 * Normalizes optional directory and search inputs for controller use.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

internal static class ContentStudioControllerUtilities
{
    public static string NormalizeDirectory(string? directory) =>
        string.IsNullOrWhiteSpace(directory) ? string.Empty : directory.Trim().Trim('/', '\\');

    public static string? TrimSearch(string? search)
    {
        search = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        // Blank search becomes null; longer text is cut to 100 characters after trimming.
        return search is null ? null : search[..Math.Min(search.Length, 100)];
    }
}
