/*
 * Puts the construction of Responses API chat clients behind an interface. The Responses runtime
 * gets its client from an injected factory instead of building it inline.
 */
using System.ClientModel;
using Microsoft.Extensions.AI;
using OpenAI;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;

/// <summary>Creates chat clients for OpenAI's Responses API.</summary>
internal interface IOpenAiResponsesChatClientFactory
{
    IChatClient Create(string model, string apiKey, TimeSpan networkTimeout);
}

// OpenAI marks its Responses client for evaluation (OPENAI001).
#pragma warning disable OPENAI001
internal sealed class OpenAiResponsesChatClientFactory : IOpenAiResponsesChatClientFactory
{
    /// <summary>
    /// No endpoint is set, so the client uses OpenAI's default address. Only the model, the key and
    /// the network timeout vary.
    /// </summary>
    public IChatClient Create(string model, string apiKey, TimeSpan networkTimeout) =>
        new OpenAIClient(new ApiKeyCredential(apiKey), new OpenAIClientOptions { NetworkTimeout = networkTimeout })
            .GetResponsesClient()
            .AsIChatClient(model);
}
#pragma warning restore OPENAI001
