/*
 * Describes one attached media file: storage path, names, URL, MIME type and byte length.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record AttachedMediaAsset(string Path, string Name, string OriginalName, string Url, string MimeType, long Length);
