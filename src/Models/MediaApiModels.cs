/*
 * Immutable records returned by media endpoints, as a flat asset list or a paged folder listing,
 * each reporting whether uploading is allowed and the upload constraints.
 */
using System.Collections.Generic;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using OrchardCore.Media;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

public sealed record MediaAssetsResponse(bool CanUpload, IReadOnlyList<MediaAsset> Items, MediaUploadConstraints Constraints);

public sealed record MediaFolder(string Path, string Name);

/// <summary>
/// Page, PageSize and HasMore let a client request further pages of Items.
/// </summary>
public sealed record MediaBrowseResponse(
    bool CanUpload,
    string Directory,
    IReadOnlyList<MediaFolder> Folders,
    IReadOnlyList<MediaAsset> Items,
    int Page,
    int PageSize,
    bool HasMore,
    MediaUploadConstraints Constraints);
