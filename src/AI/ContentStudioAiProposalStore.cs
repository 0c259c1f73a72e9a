/*
 * Keeps assistant proposals in a size-limited in-memory cache and enforces per-user request limits
 * in one-minute fixed windows. Each limit is counted separately in a shared dictionary keyed by
 * user and budget name ("chat", "remote-attempt" and "remote-success"), guarded by a lock. Adding
 * a proposal first checks its serialized size, then spends the remote-success budget if asked to,
 * then caches it until the proposal's expiry. Get returns a proposal only to the user who stored
 * it and only before that expiry.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

internal sealed class ContentStudioAiProposalStore : IDisposable
{
    /// <summary>
    /// With SizeLimit set, every entry must declare a Size. Entries are charged their serialized
    /// byte size plus 1024 against a 16 MiB total.
    /// </summary>
    private readonly MemoryCache _cache = new(new MemoryCacheOptions { SizeLimit = 16 * 1024 * 1024 });
    private readonly object _rateLock = new();
    private readonly Dictionary<(string UserId, string Budget), Rate> _rates = [];

    public void CheckRate(string userId, int limit)
        => CheckRate(userId, limit, "chat");

    public void CheckRemoteAttempt(string userId) => CheckRate(userId, 30, "remote-attempt");

    public void CheckRemoteSuccess(string userId) => CheckRate(userId, 10, "remote-success");

    private void CheckRate(string userId, int limit, string budget)
    {
        lock (_rateLock)
        {
            var now = DateTimeOffset.UtcNow;
            var key = (userId, budget);
            _rates.TryGetValue(key, out var value);
            // A missing entry, or one whose window began 60 seconds or more ago, restarts at count
            // zero.
            if (value is null || now - value.Start >= TimeSpan.FromMinutes(1)) value = new Rate(now, 0);
            // The limit is clamped to 1..60, so a limit of 0 still allows one call per window and
            // a limit of 100 allows only 60.
            if (value.Count >= Math.Clamp(limit, 1, 60))
                throw new ContentStudioAiException(
                    "Please wait a minute before sending another message.",
                    "ai_rate_limited", StatusCodes.Status429TooManyRequests);

            // Cleanup wins over fail-closed denial: a well-formed Bearer identity
            // must not be able to starve one first slot for every newly arriving
            // identity and lock out the organisation's assistant until restart.
            if (!_rates.ContainsKey(key))
            {
                // Only a user-budget pair not yet tracked triggers the purge of expired windows.
                // If 10000 live pairs remain afterwards, the new pair is refused while already
                // tracked pairs keep working.
                foreach (var expired in _rates
                    .Where(pair => now - pair.Value.Start >= TimeSpan.FromMinutes(1))
                    .Select(pair => pair.Key)
                    .ToArray()) _rates.Remove(expired);
                if (_rates.Count >= 10000)
                    throw new ContentStudioAiException(
                        "The assistant is busy. Please try again in a minute.",
                        "ai_rate_limited", StatusCodes.Status429TooManyRequests);
            }

            // Rate is immutable, so an incremented copy replaces the old entry. Refused calls
            // throw before this line and are not counted.
            _rates[key] = value with { Count = value.Count + 1 };
        }
    }

    public void Add(StoredProposal proposal) => Add(proposal, countRemoteSuccess: false);

    public void AddRemote(StoredProposal proposal) => Add(proposal, countRemoteSuccess: true);

    private void Add(StoredProposal proposal, bool countRemoteSuccess)
    {
        // Sums the UTF-8 JSON sizes of the proposal, the previous batches and the base content.
        // Anything over 2 MiB is refused before any quota is spent.
        var proposalSize = JsonSerializer.SerializeToUtf8Bytes(proposal.Proposal).Length
            + JsonSerializer.SerializeToUtf8Bytes(proposal.PreviousBatches).Length
            + JsonSerializer.SerializeToUtf8Bytes(proposal.OperationBaseContent).Length;
        if (proposalSize > 2 * 1024 * 1024)
            throw new ContentStudioAiException(
                "This document is too large for one assistant suggestion.");
        // Transport/content decisions precede co-occupancy quota consumption.
        if (countRemoteSuccess) CheckRemoteSuccess(proposal.UserId);
        // The key is the proposal id, so adding the same id again replaces the earlier entry.
        _cache.Set($"proposal:{proposal.Proposal.Id}", proposal,
            new MemoryCacheEntryOptions { AbsoluteExpiration = proposal.Proposal.ExpiresUtc, Size = proposalSize + 1024 });
    }

    public StoredProposal Get(string id, string userId)
    {
        var proposal = _cache.Get<StoredProposal>($"proposal:{id}");
        // A missing entry, a different user and a past expiry all produce the same 404. Expiry is
        // checked again here because the cache may not have evicted the entry yet.
        if (proposal is not { Proposal.ExpiresUtc: var expiresUtc }
            || proposal.UserId != userId || expiresUtc <= DateTimeOffset.UtcNow)
        {
            throw new ContentStudioAiException(
                "This proposal expired. Ask the assistant to prepare it again.",
                "ai_proposal_expired", StatusCodes.Status404NotFound);
        }
        return proposal;
    }

    public void Dispose() => _cache.Dispose();

    private sealed record Rate(DateTimeOffset Start, int Count);
}
