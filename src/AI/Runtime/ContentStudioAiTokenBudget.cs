/*
 * Enforces a per-tenant monthly token budget around provider calls and persists usage in a
 * document keyed by month. ExecuteAsync reserves the whole remaining budget, makes the call,
 * records the tokens used and then frees the reservation, so within one process each tenant-month
 * runs at most one budgeted call at a time while the others wait. Reservation state lives in a
 * static map shared by all scoped instances, and each MonthState semaphore guards both that state
 * and the document access.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using OrchardCore.Data.Documents;
using OrchardCore.Documents;
using OrchardCore.Environment.Shell;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

public sealed class ContentStudioAiTokenUsageDocument : Document
{
    public Dictionary<string, long> UsedByMonth { get; init; } =
        new(StringComparer.Ordinal);
}

public sealed record ContentStudioAiMonthlyUsage(string Month, long Budget, long Used, long Remaining);

internal sealed class ContentStudioAiTokenBudget(
    IDocumentManager<ContentStudioAiTokenUsageDocument> documents,
    IDocumentStore documentStore,
    TimeProvider clock,
    ShellSettings shellSettings) : IContentStudioAiTokenBudget
{
    /// <summary>
    /// This map is static so that reservations outlive each scoped instance; its keys combine the
    /// tenant name with the month so that tenants are kept apart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MonthState> Months = new(StringComparer.Ordinal);

    public async Task<ChatResponse> ExecuteAsync(
        long monthlyBudget,
        Func<Task<ChatResponse>> providerCall,
        CancellationToken cancellationToken)
    {
        // A zero or negative budget means no limit: nothing is reserved or recorded.
        if (monthlyBudget <= 0)
        {
            return await providerCall();
        }

        var month = Month(clock.GetUtcNow());
        var state = GetMonth(month);
        // This call may wait behind another call's reservation, or throw the 429 budget error if
        // the month is already spent.
        var reserved = await ReserveAsync(state, month, monthlyBudget, cancellationToken);
        ChatResponse response;
        try
        {
            response = await providerCall();
        }
        catch
        {
            // A failed or cancelled provider call frees the reservation without recording any
            // usage.
            await ReleaseAsync(state);
            throw;
        }

        // Do not observe caller cancellation after the model succeeds: the provider
        // request may already have consumed tokens and the commit must settle usage.
        await state.Gate.WaitAsync();
        try
        {
            var updated = await documents.GetOrCreateMutableAsync();
            updated.UsedByMonth.TryGetValue(month, out var current);
            // Reported input and output tokens are charged; if the response reports neither, the
            // full reservation is charged. For example, with a budget of 1000 and 300 used, 700 is
            // reserved; a reply reporting 120 in and 80 out leaves 500 used, while a reply with no
            // counts leaves 1000.
            var actual = response.Usage is { } usage && (usage.InputTokenCount.HasValue || usage.OutputTokenCount.HasValue)
                ? SumTokens(usage.InputTokenCount, usage.OutputTokenCount)
                : reserved;
            updated.UsedByMonth[month] = SaturatingAdd(current, actual);
            await documents.UpdateAsync(updated);
            await documentStore.CommitAsync();
        }
        finally
        {
            // This runs even if the commit throws, so waiters are always woken and the month is
            // not left reserved.
            SignalReleased(state);
            state.Gate.Release();
        }

        return response;
    }

    public async Task<ContentStudioAiMonthlyUsage> GetUsageAsync(long monthlyBudget)
    {
        var month = Month(clock.GetUtcNow());
        var state = GetMonth(month);
        await state.Gate.WaitAsync();
        try
        {
            var readOnly = await documents.GetOrCreateImmutableAsync();
            readOnly.UsedByMonth.TryGetValue(month, out var used);
            // Negative stored values read as zero, and the remaining figure never drops below
            // zero, so a budget of 1000 with 1200 used reports 0 remaining.
            used = Math.Max(0, used);
            return new ContentStudioAiMonthlyUsage(
                month,
                Math.Max(0, monthlyBudget),
                used,
                Math.Max(0, monthlyBudget - used));
        }
        finally
        {
            state.Gate.Release();
        }
    }

    private MonthState GetMonth(string month) =>
        Months.GetOrAdd($"{shellSettings.Name}:{month}", _ => new MonthState());

    private async Task<long> ReserveAsync(
        MonthState state,
        string month,
        long monthlyBudget,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            await state.Gate.WaitAsync(cancellationToken);
            Task released;
            try
            {
                // While another call holds the reservation, capture its signal under the gate,
                // then wait outside the gate and retry from the top.
                if (state.Reserved)
                {
                    released = state.Released.Task;
                }
                else
                {
                    var document = await documents.GetOrCreateMutableAsync();
                    document.UsedByMonth.TryGetValue(month, out var used);
                    used = Math.Max(0, used);
                    RequireAvailableBudget(used, monthlyBudget);
                    // Reserve the complete remaining budget while a provider can use any of it.
                    state.Reserved = true;
                    return monthlyBudget - used;
                }
            }
            finally
            {
                state.Gate.Release();
            }

            // Waiting outside the gate lets the holder acquire it to commit its usage and signal
            // release.
            await released.WaitAsync(cancellationToken);
        }
    }

    private static async Task ReleaseAsync(MonthState state)
    {
        await state.Gate.WaitAsync();
        try
        {
            SignalReleased(state);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    private static void RequireAvailableBudget(long used, long monthlyBudget)
    {
        if (used >= monthlyBudget)
        {
            throw new ContentStudioAiException(
                "The assistant's monthly token budget has been reached. Ask an administrator to increase it or try again next month.",
                "ai_budget_exhausted",
                StatusCodes.Status429TooManyRequests);
        }
    }

    private static void SignalReleased(MonthState state)
    {
        state.Reserved = false;
        var released = state.Released;
        // A fresh signal is installed before the old one completes, so woken waiters that loop
        // back see an uncompleted task for any new reservation.
        state.Released = NewSignal();
        released.TrySetResult();
    }

    private sealed class MonthState
    {
        public bool Reserved { get; set; }
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public TaskCompletionSource Released { get; set; } = NewSignal();
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a signal while the gate is held does not run
    /// waiting callers inline.
    /// </summary>
    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal static string Month(DateTimeOffset now) => now.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    internal static long SumTokens(long? input, long? output) =>
        SaturatingAdd(Math.Max(0, input ?? 0), Math.Max(0, output ?? 0));

    /// <summary>
    /// The sum clamps at long.MaxValue instead of wrapping, so for the non-negative right operands
    /// passed here, long.MaxValue plus 10 stays long.MaxValue.
    /// </summary>
    private static long SaturatingAdd(long left, long right) =>
        left > long.MaxValue - right ? long.MaxValue : left + right;
}
