/*
 * Carries the allowed file extensions and the largest file size for uploads.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record MediaUploadConstraints(IReadOnlyList<string> AllowedExtensions, long MaxFileSize);
