/*
 * Assembles the assistant's chat-client stack and request inputs. Build wraps a provider client
 * with the two layers from Configure: function invocation on the outside, and inside it a
 * usage-logging client that is given the token budget. As a result, each model round trip within a
 * tool loop passes through that logger. CreateChatOptions, ValidateTools and BuildMessages turn
 * the tools and the transcript into provider input, and they throw ArgumentException on oversized
 * or malformed input before any call is made.
 */
using Microsoft.Extensions.AI;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

internal static class ContentStudioAiRuntimePipeline
{
    public static void Configure(
        ChatClientBuilder builder,
        ContentStudioAiRuntimeOptions options,
        Microsoft.Extensions.Logging.ILogger logger,
        string model,
        IContentStudioAiTokenBudget budget)
    {
        builder.UseFunctionInvocation(configure: invocation =>
        {
            invocation.AllowConcurrentInvocation = false;
            invocation.IncludeDetailedErrors = false;
            // Tool rounds are clamped to 1..8, so the default 5 stays 5, 0 becomes 1 and 20
            // becomes 8. Tool calls run one at a time, and two consecutive tool failures end the
            // request.
            invocation.MaximumIterationsPerRequest = Math.Clamp(options.MaxToolIterations, 1, 8);
            invocation.MaximumConsecutiveErrorsPerRequest = 2;
        });
        // This client is added after function invocation, so it sits inside that loop and sees
        // each individual model request rather than only the outer call.
        builder.Use(inner => new ContentStudioAiUsageLoggingChatClient(
            inner,
            logger,
            model,
            budget,
            options.MonthlyTokenBudget));
    }

    public static IChatClient Build(
        IChatClient innerClient,
        IServiceProvider services,
        ContentStudioAiRuntimeOptions options,
        Microsoft.Extensions.Logging.ILogger logger,
        string model,
        IContentStudioAiTokenBudget budget)
    {
        var builder = innerClient.AsBuilder();
        Configure(builder, options, logger, model, budget);
        return builder.Build(services);
    }

    /// <summary>
    /// Output tokens are clamped to 512..16,384, so the default 8192 passes through unchanged while
    /// 100 becomes 512.
    /// </summary>
    public static ChatOptions CreateChatOptions(
        string model,
        IReadOnlyList<AIFunction> tools,
        int maxOutputTokens,
        ReasoningOptions? reasoning = null) =>
        new()
        {
            ModelId = model,
            Tools = tools.Cast<AITool>().ToList(),
            AllowMultipleToolCalls = true,
            MaxOutputTokens = Math.Clamp(maxOutputTokens, 512, 16_384),
            Reasoning = reasoning,
        };

    public static void ValidateTools(IReadOnlyList<AIFunction> tools)
    {
        // Names are compared ordinally, so tools named Search and search count as distinct, but
        // two tools both named Search are rejected.
        if (tools.Count > 16 || tools.Select(tool => tool.Name).Distinct(StringComparer.Ordinal).Count() != tools.Count)
        {
            throw new ArgumentException("Provide at most 16 uniquely named Content Studio functions.", nameof(tools));
        }
    }

    public static List<ChatMessage> BuildMessages(
        string systemPrompt,
        IReadOnlyList<ContentStudioAiMessage> messages)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(systemPrompt);
        ArgumentNullException.ThrowIfNull(messages);
        // The transcript must have 1 to 40 messages, each non-blank and at most 32,000 characters,
        // with 128,000 characters in total. The Any check short-circuits first, so the Sum never
        // reads a null Text.
        if (messages.Count is < 1 or > 40 ||
            messages.Any(message => string.IsNullOrWhiteSpace(message.Text) || message.Text.Length > 32_000) ||
            messages.Sum(message => (long)message.Text.Length) > 128_000)
        {
            throw new ArgumentException("The conversation exceeds the allowed message size.", nameof(messages));
        }

        var converted = new List<ChatMessage>(messages.Count + 1)
        {
            new(ChatRole.System, systemPrompt),
        };
        // Preserve transcript order and accept only user and assistant roles.
        foreach (var message in messages)
        {
            // Roles must match exactly, so "User" or "system" throws, and the leading system
            // prompt stays the only system message.
            converted.Add(new ChatMessage(
                message.Role switch
                {
                    "user" => ChatRole.User,
                    "assistant" => ChatRole.Assistant,
                    _ => throw new ArgumentException("Conversation roles must be user or assistant.", nameof(messages)),
                },
                message.Text));
        }

        return converted;
    }
}
