/*
 * Records that the content studio API uses for content items, their versions, previews and media
 * assets, with JSON names set through System.Text.Json attributes.
 */
using System;
using OrchardCore.ContentManagement;
using System.Text.Json.Serialization;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

/// <summary>
/// These attributes fix the JSON keys in camelCase, whatever naming policy the serializer uses.
/// </summary>
public sealed record ContentItemResponse(
    [property: JsonPropertyName("contentItem")] ContentItem ContentItem,
    [property: JsonPropertyName("capabilities")] ItemCapabilities Capabilities,
    [property: JsonPropertyName("versionTag")] string VersionTag, [property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("isHomepage")] bool IsHomepage);

public sealed record SaveContentItemRequest(
    [property: JsonPropertyName("contentItem")] ContentItem ContentItem);

/// <summary>
/// This record has no attributes, so its keys follow the serializer's naming policy, and either
/// timestamp may be null.
/// </summary>
public sealed record ContentVersionSummary(
    string ContentItemVersionId,
    string Status,
    DateTime? CreatedUtc,
    DateTime? ModifiedUtc,
    string Author);

public sealed record ContentVersionDetail([property: JsonPropertyName("contentItem")] ContentItem ContentItem);

/// <summary>
/// Token defaults to null, so a response may carry only a URL.
/// </summary>
public sealed record ContentPreviewResponse([property: JsonPropertyName("url")] string Url, [property: JsonPropertyName("token")] string Token = null);

public sealed record ContentPreviewRequest([property: JsonPropertyName("contentItem")] ContentItem ContentItem, [property: JsonPropertyName("token")] string Token);

public sealed record MediaAsset(string Path, string Name, string DirectoryPath, string Url, string MimeType, long Length, DateTime LastModifiedUtc);
