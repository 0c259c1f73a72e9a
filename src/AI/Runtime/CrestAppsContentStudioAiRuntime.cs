/*
 * Runs one assistant turn against an OpenAI Chat Completions client. It reads the runtime options
 * from the tenant's shell configuration, checks the tools, and builds the chat messages from the
 * system prompt and the history. It then sends them through a pipeline that wraps the client with
 * the token budget and logging. The returned completion carries the response text, the model and
 * the token counts.
 */
using System.ClientModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenAI;
using OpenAI.Chat;
using OrchardCore.Environment.Shell.Configuration;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

/// <summary>
/// Runs assistant turns through an OpenAI-compatible Chat Completions endpoint.
/// </summary>
internal sealed class CrestAppsContentStudioAiRuntime(
    IShellConfiguration configuration,
    IServiceProvider services,
    IContentStudioAiTokenBudget budget,
    ILogger<CrestAppsContentStudioAiRuntime> logger) : IContentStudioAiRuntime
{
    /// <summary>
    /// The section is bound anew on every read. A missing section yields default options.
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
        // Options are read once into a local, so every step of this call uses the same values
        // instead of rebinding.
        var options = Options;
        ContentStudioAiRuntimePipeline.ValidateTools(tools);
        var chatMessages = ContentStudioAiRuntimePipeline.BuildMessages(systemPrompt, messages);
        // TimeoutSeconds becomes the client's network timeout; for example, 60 gives a one-minute
        // limit per request.
        var clientOptions = new OpenAIClientOptions { NetworkTimeout = TimeSpan.FromSeconds(options.TimeoutSeconds) };
        // With no endpoint set, the OpenAI client keeps its default address. Setting one points
        // the call at another compatible server.
        if (!string.IsNullOrWhiteSpace(options.Endpoint))
        {
            clientOptions.Endpoint = new Uri(options.Endpoint);
        }

        // The API key is forced non-null, so this method assumes callers checked IsConfigured
        // first.
        var chatClient = new ChatClient(options.Model, new ApiKeyCredential(options.GetApiKey()!), clientOptions).AsIChatClient();
        // The using disposes the built pipeline once the response has been read.
        using var client = ContentStudioAiRuntimePipeline.Build(chatClient, services, options, logger, options.Model, budget);
        var response = await client.GetResponseAsync(
            chatMessages,
            ContentStudioAiRuntimePipeline.CreateChatOptions(options.Model, tools, options.MaxOutputTokens),
            cancellationToken);
        // The configured model is used when the response names none.
        return new(response.Text, response.ModelId ?? options.Model, response.Usage?.InputTokenCount, response.Usage?.OutputTokenCount);
    }
}
