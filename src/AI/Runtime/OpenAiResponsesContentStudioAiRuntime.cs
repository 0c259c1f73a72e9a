/*
 * Runs one assistant turn through OpenAI's Responses API, following the same steps as the Chat
 * Completions runtime. It binds the options, checks the tools, builds the messages, and wraps the
 * factory's client in the budget and logging pipeline. It then maps the response into a
 * completion.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OrchardCore.Environment.Shell.Configuration;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

/// <summary>
/// Runs assistant turns through OpenAI's Responses API.
/// </summary>
internal sealed class OpenAiResponsesContentStudioAiRuntime(
    IShellConfiguration configuration,
    IOpenAiResponsesChatClientFactory clients,
    IServiceProvider services,
    IContentStudioAiTokenBudget budget,
    ILogger<OpenAiResponsesContentStudioAiRuntime> logger) : IContentStudioAiRuntime
{
    /// <summary>
    /// The section is bound anew on each read. A missing section yields default options.
    /// </summary>
    private ContentStudioAiRuntimeOptions Options =>
        configuration.GetSection(ContentStudioAiRuntimeOptions.SectionName).Get<ContentStudioAiRuntimeOptions>() ?? new();

    public bool IsConfigured => !string.IsNullOrWhiteSpace(Options.GetApiKey());

    public async Task<ContentStudioAiCompletion> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<ContentStudioAiMessage> messages,
        IReadOnlyList<AIFunction> tools,
        CancellationToken cancellationToken = default)
    {
        // Options are read once, so the key, model, timeout and token limit all come from one
        // binding.
        var options = Options;
        ContentStudioAiRuntimePipeline.ValidateTools(tools);
        var chatMessages = ContentStudioAiRuntimePipeline.BuildMessages(systemPrompt, messages);
        // The key is forced non-null, so IsConfigured must hold first. The factory takes no
        // endpoint, so any Endpoint setting is not used here.
        var responsesClient = clients.Create(options.Model, options.GetApiKey()!, TimeSpan.FromSeconds(options.TimeoutSeconds));
        // The using disposes the pipeline after the call, so each turn gets a fresh client.
        using var client = ContentStudioAiRuntimePipeline.Build(responsesClient, services, options, logger, options.Model, budget);
        var response = await client.GetResponseAsync(
            chatMessages,
            ContentStudioAiRuntimePipeline.CreateChatOptions(options.Model, tools, options.MaxOutputTokens),
            cancellationToken);
        // The model falls back to the configured one when the response reports no ModelId.
        return new(response.Text, response.ModelId ?? options.Model, response.Usage?.InputTokenCount, response.Usage?.OutputTokenCount);
    }
}
