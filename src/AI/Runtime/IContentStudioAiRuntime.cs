using Microsoft.Extensions.AI;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

/// <summary>Runs one assistant turn against the configured model provider.</summary>
internal interface IContentStudioAiRuntime
{
    /// <summary>Whether the runtime has what it needs to call a provider.</summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Sends the system prompt and conversation with the tools the model may call, and returns the
    /// final text with the model name and token usage.
    /// </summary>
    Task<ContentStudioAiCompletion> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<ContentStudioAiMessage> messages,
        IReadOnlyList<AIFunction> tools,
        CancellationToken cancellationToken = default);
}

/// <summary>One user or assistant message of the conversation.</summary>
internal sealed record ContentStudioAiMessage(string Role, string Text);

/// <summary>The model's final text for a turn, with the model and its token usage.</summary>
internal sealed record ContentStudioAiCompletion(
    string Text,
    string Model,
    long? InputTokens,
    long? OutputTokens);
