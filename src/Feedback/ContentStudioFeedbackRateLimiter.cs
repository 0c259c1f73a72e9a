namespace ZenriTra.OrchardCore.ContentStudio.Api.Feedback;

/// <summary>Lets each user make at most <see cref="MaxAttempts"/> feedback attempts in any <see cref="Window"/>. Register as a singleton.</summary>
public sealed class ContentStudioFeedbackRateLimiter(TimeProvider timeProvider)
{
    public const int MaxAttempts = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, List<DateTimeOffset>> _attempts = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    /// <summary>Counts an attempt for <paramref name="userKey"/>; false when the user has used up the window.</summary>
    public bool TryAcquire(string userKey)
    {
        var now = timeProvider.GetUtcNow();
        // Pruning, counting and adding happen under one lock, so two concurrent requests cannot
        // both pass at the fourth attempt.
        lock (_lock)
        {
            if (!_attempts.TryGetValue(userKey, out var attempts))
            {
                attempts = [];
                _attempts[userKey] = attempts;
            }

            // This is a sliding window: attempts at 0:00 through 0:04 block the user until 0:10,
            // when the first one expires.
            attempts.RemoveAll(attempt => now - attempt >= Window);
            // A refused attempt is not recorded, so retrying does not extend the wait.
            if (attempts.Count >= MaxAttempts)
            {
                return false;
            }

            attempts.Add(now);
            return true;
        }
    }
}
