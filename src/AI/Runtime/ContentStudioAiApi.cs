namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

/// <summary>The OpenAI API contract an assistant runtime calls.</summary>
internal enum ContentStudioAiApi
{
    /// <summary>
    /// Selects which OpenAI request and response shape a runtime uses.
    /// </summary>
    ChatCompletions,
    Responses,
}
