/*
 * Describes the outcome of processing attached media: either the shared success instance, or a
 * failure that carries a code and detail text.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed record AttachedMediaProcessingResult(
    bool Succeeded,
    string? Code = null,
    string? Detail = null)
{
    public static AttachedMediaProcessingResult Success { get; } = new(true);

    public static AttachedMediaProcessingResult Failure(string code, string detail)
        => new(false, code, detail);
}
