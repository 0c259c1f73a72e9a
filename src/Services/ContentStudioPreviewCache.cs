using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using OrchardCore.ContentManagement;
using OrchardCore.Locking.Distributed;
using OrchardCore.Modules;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

/// <summary>
/// A resolved, detached draft plus the normalized path used for the Content Items preview shell.
/// </summary>
public sealed record ContentStudioPreviewDraft(
    ContentItem ContentItem,
    string? PreviewUrl,
    string OwnerUserId);

/// <summary>
/// Caches preview-only draft content separately from normal published content.
/// </summary>
public sealed class ContentStudioPreviewCache
{
    private readonly IContentManager _contentManager;
    private readonly IDistributedCache _cache;
    private readonly IClock _clock;
    private readonly IDistributedLock _distributedLock;

    /// <summary>
    /// Creates a preview cache object.
    /// </summary>
    /// <param name="contentManager">The content manager.</param>
    /// <param name="cache">The distributed cache.</param>
    /// <param name="clock">The clock service.</param>
    /// <param name="distributedLock">The distributed lock service.</param>
    public ContentStudioPreviewCache(
        IContentManager contentManager,
        IDistributedCache cache,
        IClock clock,
        IDistributedLock distributedLock)
    {
        _contentManager = contentManager;
        _cache = cache;
        _clock = clock;
        _distributedLock = distributedLock;
    }

    /// <summary>
    /// Detaches a draft from the ORM session, normalizes it as a preview item, and returns the cache token.
    /// </summary>
    /// <param name="item">The content item to detach.</param>
    /// <param name="ownerUserId">The user that owns draft cache access.</param>
    /// <param name="requestedToken">An existing token to overwrite for the same editor tab, when available.</param>
    /// <returns>The preview token.</returns>
    public async Task<string> StoreAsync(ContentItem item, string ownerUserId, string? requestedToken = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerUserId);
        // The clone is edited, so the caller's item keeps its id and flags.
        item = item.Clone();
        item.Id = -1;
        // Both flags are set so the preview is handled as the current published version.
        item.Latest = true;
        item.Published = true;
        item.CreatedUtc ??= _clock.UtcNow;
        item.ModifiedUtc = _clock.UtcNow;
        item.PublishedUtc ??= item.ModifiedUtc;

        var aspect = await _contentManager.PopulateAspectAsync(item, new PreviewAspect());
        var path = aspect.PreviewUrl;
        // A relative path such as "blog/post" becomes "/blog/post"; a null or empty path stays as
        // it is.
        if (!string.IsNullOrEmpty(path) && !path.StartsWith('/'))
        {
            path = "/" + path;
        }

        // Only a 32-hex-digit "N" token is reused, and it is rewritten in lowercase so it maps to
        // one cache key; null or other formats get a new token.
        var parsedToken = Guid.TryParseExact(requestedToken, "N", out var token);
        var tokenValue = parsedToken ? token.ToString("N") : Guid.NewGuid().ToString("N");
        if (parsedToken)
        {
            var (locker, locked) = await _distributedLock.TryAcquireLockAsync(
                "CONTENT_STUDIO_PREVIEW_TOKEN_" + tokenValue,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(10));
            // If the lock is not acquired within two seconds, a fresh token is used rather than
            // writing to the shared key without the lock.
            if (!locked)
            {
                tokenValue = Guid.NewGuid().ToString("N");
            }
            else
            {
                await using (locker)
                {
                    var cached = await _cache.GetAsync("contentpreview:" + tokenValue);
                    // An entry owned by another user, or one that cannot be read, gets a fresh
                    // token instead, so this write does not replace someone else's draft.
                    if (cached is not null && Deserialize(cached)?.OwnerUserId != ownerUserId)
                    {
                        tokenValue = Guid.NewGuid().ToString("N");
                    }

                    await StoreDraftAsync(tokenValue, item, path, ownerUserId);
                }

                return tokenValue;
            }
        }

        await StoreDraftAsync(tokenValue, item, path, ownerUserId);
        return tokenValue;
    }

    private Task StoreDraftAsync(string token, ContentItem item, string? path, string ownerUserId)
    {
        // With a sliding expiration, the entry expires after five minutes without being read or
        // written.
        return _cache.SetAsync(
            "contentpreview:" + token,
            JsonSerializer.SerializeToUtf8Bytes(new ContentStudioPreviewDraft(item, path, ownerUserId), JOptions.Default),
            new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(5) });
    }

    /// <summary>
    /// Returns the cached draft when it exists and is owned by the current user.
    /// </summary>
    /// <param name="token">The preview token.</param>
    /// <param name="ownerUserId">The current user ID.</param>
    /// <returns>The cached draft, or <see langword="null"/>.</returns>
    public async Task<ContentStudioPreviewDraft?> GetAsync(string token, string ownerUserId)
    {
        // A malformed token or blank user returns null without reading the cache.
        if (!Guid.TryParseExact(token, "N", out _) || string.IsNullOrWhiteSpace(ownerUserId))
        {
            return null;
        }

        var cached = await _cache.GetAsync("contentpreview:" + token);
        if (cached is null)
        {
            return null;
        }

        var data = Deserialize(cached);
        // Unreadable entries and other users' drafts both return null.
        return string.Equals(data?.OwnerUserId, ownerUserId, StringComparison.Ordinal) ? data : null;
    }

    private static ContentStudioPreviewDraft? Deserialize(byte[] cached)
    {
        try
        {
            return JsonSerializer.Deserialize<ContentStudioPreviewDraft>(cached, JOptions.Default);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
