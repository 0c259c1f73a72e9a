using Microsoft.Extensions.AI;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

/// <summary>Charges provider calls against the tenant's monthly token budget.</summary>
public interface IContentStudioAiTokenBudget
{
    /// <summary>
    /// Wraps one provider call so its usage is charged against monthlyBudget, and returns that
    /// call's response.
    /// </summary>
    Task<ChatResponse> ExecuteAsync(
        long monthlyBudget,
        Func<Task<ChatResponse>> providerCall,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reports usage measured against monthlyBudget.
    /// </summary>
    Task<ContentStudioAiMonthlyUsage> GetUsageAsync(long monthlyBudget);
}
