/*
 * Decorates an IChatClient so that each non-streaming response first passes through the token
 * budget and is then logged with its model and token counts. Only GetResponseAsync is overridden,
 * so streaming calls go straight through DelegatingChatClient.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

/// <summary>
/// Runs each provider call through the monthly token budget and logs the model and token usage.
/// </summary>
internal sealed class ContentStudioAiUsageLoggingChatClient(
    IChatClient innerClient,
    ILogger logger,
    string model,
    IContentStudioAiTokenBudget budget,
    long monthlyTokenBudget) : DelegatingChatClient(innerClient)
{
    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The base call is passed as a delegate, so the budget decides whether the provider is
        // called at all. If ExecuteAsync throws, nothing is logged.
        var response = await budget.ExecuteAsync(
            monthlyTokenBudget,
            () => base.GetResponseAsync(messages, options, cancellationToken),
            cancellationToken);
        // The configured model name is used when the provider reports none. Token counts log as
        // null when Usage is absent.
        logger.LogInformation(
            "Content Studio AI provider call; model {Model}; input {InputTokens}; output {OutputTokens}",
            response.ModelId ?? model,
            response.Usage?.InputTokenCount,
            response.Usage?.OutputTokenCount);
        return response;
    }
}
