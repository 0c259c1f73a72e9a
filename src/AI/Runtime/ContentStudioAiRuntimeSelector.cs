/*
 * Chooses, per scope, which of the two AI runtimes serves requests, and forwards IsConfigured and
 * CompleteAsync to that choice. It reads the tenant's ContentStudio:AI section once, at
 * construction; if the section is absent, the default options are used. Both runtimes are
 * constructed through injection even though only one is used.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.AI;
using OrchardCore.Environment.Shell.Configuration;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

internal sealed class ContentStudioAiRuntimeSelector : IContentStudioAiRuntime
{
    private readonly IContentStudioAiRuntime _runtime;

    public ContentStudioAiRuntimeSelector(
        CrestAppsContentStudioAiRuntime chatCompletionsRuntime,
        OpenAiResponsesContentStudioAiRuntime responsesRuntime,
        IShellConfiguration configuration)
    {
        var options = configuration
            .GetSection(ContentStudioAiRuntimeOptions.SectionName)
            .Get<ContentStudioAiRuntimeOptions>() ?? new ContentStudioAiRuntimeOptions();
        // If Api fails to parse, or parses to an undefined number such as "7", the choice falls
        // back to Chat Completions; "responses" with no Endpoint selects Responses.
        _runtime = SelectApi(options.Api, options.Endpoint) == ContentStudioAiApi.Responses
            ? responsesRuntime
            : chatCompletionsRuntime;
    }

    public bool IsConfigured => _runtime.IsConfigured;

    public Task<ContentStudioAiCompletion> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<ContentStudioAiMessage> messages,
        IReadOnlyList<AIFunction> tools,
        CancellationToken cancellationToken = default) =>
        _runtime.CompleteAsync(systemPrompt, messages, tools, cancellationToken);

    // A configured custom endpoint always selects the Chat Completions contract for every gateway and deployment alias.
    internal static ContentStudioAiApi SelectApi(string? api, string? endpoint) =>
        !string.IsNullOrWhiteSpace(endpoint) ||
        !Enum.TryParse<ContentStudioAiApi>(api, ignoreCase: true, out var selected) ||
        !Enum.IsDefined(selected)
            ? ContentStudioAiApi.ChatCompletions
            : selected;
}
