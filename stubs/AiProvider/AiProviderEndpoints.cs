// Stand-in for an OpenAI-compatible language model provider (Chat Completions wire format): answers scripted by the conversation it receives.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace AiProvider;

public static class AiProviderEndpoints
{
    /// <summary>
    /// Maps <c>POST {prefix}/chat/completions</c>. When the last user message starts with the name of an
    /// offered tool followed by a JSON object, the answer calls that tool with that object; after tool
    /// results the answer reports them; otherwise the answer names the offered tools.
    /// </summary>
    public static IEndpointRouteBuilder MapAiProviderStandIn(this IEndpointRouteBuilder endpoints, string prefix)
    {
        // This stub ignores the API key and the stream flag and always answers with one JSON body.
        // The OpenAI service rejects calls that lack a valid key and streams server-sent events
        // when asked to.
        endpoints.MapPost(prefix.TrimEnd('/') + "/chat/completions", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();
            var completion = JsonNode.Parse(body)!.AsObject();
            var message = Answer(
                completion["messages"]!.AsArray(),
                completion["tools"]?.AsArray()
                    .Select(tool => tool!["function"]!["name"]!.GetValue<string>())
                    .ToArray() ?? []);
            // Token counts in this stub are character counts divided by four, with a minimum of
            // one. The real service counts tokens with its tokenizer.
            var completionTokens = Math.Max(1, message.ToJsonString().Length / 4);
            var promptTokens = Math.Max(1, body.Length / 4);
            return Results.Text(new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = completion["model"]?.GetValue<string>() ?? "stand-in",
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = message,
                    ["finish_reason"] = message["tool_calls"] is null ? "stop" : "tool_calls",
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = promptTokens,
                    ["completion_tokens"] = completionTokens,
                    ["total_tokens"] = promptTokens + completionTokens,
                },
            }.ToJsonString(), "application/json");
        });
        return endpoints;
    }

    private static JsonObject Answer(JsonArray messages, string[] tools)
    {
        var last = messages[^1]!;
        var role = last["role"]!.GetValue<string>();
        if (role == "tool")
        {
            return Text(ReportToolResults(messages));
        }

        var text = Content(last).TrimStart();
        if (role == "user")
        {
            foreach (var tool in tools.OrderByDescending(name => name.Length))
            {
                if (text.StartsWith(tool, StringComparison.Ordinal) &&
                    TryParseObject(text[tool.Length..], out var arguments))
                {
                    return new JsonObject
                    {
                        ["role"] = "assistant",
                        ["content"] = null,
                        ["tool_calls"] = new JsonArray(new JsonObject
                        {
                            ["id"] = "call_" + Guid.NewGuid().ToString("N"),
                            ["type"] = "function",
                            ["function"] = new JsonObject
                            {
                                ["name"] = tool,
                                ["arguments"] = arguments,
                            },
                        }),
                    };
                }
            }
        }

        return Text(tools.Length == 0
            ? "No tools were offered for this conversation."
            : "I can use these tools: " + string.Join(", ", tools) +
              ". Start a message with a tool name followed by a JSON object of its arguments to call it.");
    }

    // Reports the tool messages that follow the last assistant tool call, naming each tool.
    private static string ReportToolResults(JsonArray messages)
    {
        var start = messages.Count - 1;
        while (start > 0 && messages[start - 1]!["role"]!.GetValue<string>() == "tool")
        {
            start--;
        }

        var names = messages.Take(start)
            .SelectMany(message => message!["tool_calls"]?.AsArray() ?? [])
            .ToDictionary(
                call => call!["id"]!.GetValue<string>(),
                call => call!["function"]!["name"]!.GetValue<string>());
        var lines = messages.Skip(start).Select(result =>
        {
            var id = result!["tool_call_id"]?.GetValue<string>() ?? string.Empty;
            return $"{names.GetValueOrDefault(id, id)} returned: {Content(result)}";
        });
        return "Tool results:\n" + string.Join("\n", lines);
    }

    private static bool TryParseObject(string text, out string arguments)
    {
        arguments = text.Trim();
        if (!arguments.StartsWith('{'))
        {
            return false;
        }

        try
        {
            return JsonNode.Parse(arguments) is JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // Content is either a string or an array of parts with text.
    private static string Content(JsonNode message) => message["content"] switch
    {
        JsonValue value => value.GetValue<string>(),
        JsonArray parts => string.Concat(parts.Select(part => part?["text"]?.GetValue<string>())),
        _ => string.Empty,
    };

    private static JsonObject Text(string content) => new()
    {
        ["role"] = "assistant",
        ["content"] = content,
    };
}
