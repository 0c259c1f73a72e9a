namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

public sealed class ContentStudioAiRuntimeOptions
{
    public const string SectionName = "ContentStudio:AI";

    public string Api { get; set; } = nameof(ContentStudioAiApi.ChatCompletions);
    /// <summary>The OpenAI-compatible endpoint, including the gateway's /v1 path when applicable.</summary>
    public string? Endpoint { get; set; }
    /// <summary>The gateway credential. It may also be supplied through OPENAI_API_KEY.</summary>
    public string? ApiKey { get; set; }
    /// <summary>Opt-in fallback to a host-wide OPENAI_API_KEY when using the public API.</summary>
    public bool AllowHostApiKey { get; set; }
    /// <summary>The literal chat-capable model deployment exposed by the selected gateway, for example gpt-5-3-codex.</summary>
    public string Model { get; set; } = "gpt-5.6-terra";
    /// <summary>
    /// The pipeline clamps this to 1..8.
    /// </summary>
    public int MaxToolIterations { get; set; } = 5;
    public int MaxOutputTokens { get; set; } = 8192;
    public int TimeoutSeconds { get; set; } = 120;
    public long MonthlyTokenBudget { get; set; }

    internal string? GetApiKey() =>
        GetApiKey(Environment.GetEnvironmentVariable("OPENAI_API_KEY"));

    /// <summary>
    /// A non-blank ApiKey always wins. The host key is used only when opted in and no custom
    /// Endpoint is set, so it never goes to a custom gateway.
    /// </summary>
    internal string? GetApiKey(string? hostApiKey)
    {
        if (!string.IsNullOrWhiteSpace(ApiKey))
        {
            return ApiKey;
        }

        return AllowHostApiKey && string.IsNullOrWhiteSpace(Endpoint)
            ? hostApiKey
            : null;
    }
}
