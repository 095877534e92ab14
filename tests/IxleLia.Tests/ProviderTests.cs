/*
 * One structured call and one chat call per AI provider against a loopback server: the request
 * goes to the provider's path with its key header and body shape, and the provider's reply shape
 * is read back. Also the OpenAI retry without temperature.
 */
using System.Text.Json.Nodes;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;
using IxleLia.Infrastructure.Providers;
using Xunit;

namespace IxleLia.Tests;

/// <summary>
/// LoopbackServer.CreateClient sets the service base-URL environment variable, so these tests run
/// apart from every other test.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class ProviderTests
{
    /// <summary>
    /// additionalProperties false is sent unchanged to OpenAI and Anthropic, but it must be removed
    /// from the Google schema.
    /// </summary>
    private const string Schema =
        "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"summary\"],\"properties\":{\"summary\":{\"type\":\"string\"}}}";

    /// <summary>
    /// The fields are, in order: system instruction, user prompt, schema, schema name, API key and
    /// temperature.
    /// </summary>
    private static readonly StructuredGenerationRequest Structured =
        new("Write the report.", "Transcript: we ship Friday.", Schema, "meeting_report", "key-1", 0.2);

    [Theory]
    [InlineData(AiProviderKind.OpenAI)]
    [InlineData(AiProviderKind.Anthropic)]
    [InlineData(AiProviderKind.Google)]
    public async Task StructuredCallSendsTheProvidersRequestAndReadsItsReply(AiProviderKind kind)
    {
        // Every request gets the provider's success shape, with the JSON text as its structured
        // payload.
        using var server = new LoopbackServer(_ => Reply(kind, "{\"summary\":\"ok\"}", structured: true));

        // No model is set, so each body carries the provider's default model; for Google it is in
        // the path.
        var json = await new AiProviderFactory(server.CreateClient()).Create(kind).GenerateStructuredJsonAsync(Structured);

        // For Anthropic the returned JSON is the tool_use input object written back out as text.
        Assert.Equal("ok", (string?)JsonNode.Parse(json)!["summary"]);
        var request = Assert.Single(server.Requests);
        var body = JsonNode.Parse(request.BodyText)!;
        switch (kind)
        {
            case AiProviderKind.OpenAI:
                Assert.Equal("/v1/chat/completions", request.Path);
                Assert.Equal("Bearer key-1", request.Headers["Authorization"]);
                Assert.Equal("gpt-5.4-mini", (string?)body["model"]);
                // The request temperature is passed through unchanged.
                Assert.Equal(0.2, (double)body["temperature"]!);
                Assert.Equal(new[] { "system", "user" }, Roles(body["messages"]!));
                Assert.Equal("Transcript: we ship Friday.", (string?)body["messages"]![1]!["content"]);
                Assert.Equal("json_schema", (string?)body["response_format"]!["type"]);
                Assert.Equal("meeting_report", (string?)body["response_format"]!["json_schema"]!["name"]);
                Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Schema), body["response_format"]!["json_schema"]!["schema"]));
                break;
            case AiProviderKind.Anthropic:
                Assert.Equal("/v1/messages", request.Path);
                Assert.Equal("key-1", request.Headers["x-api-key"]);
                Assert.Equal("2023-06-01", request.Headers["anthropic-version"]);
                Assert.Equal("claude-sonnet-5", (string?)body["model"]);
                Assert.Equal("Write the report.", (string?)body["system"]);
                Assert.Equal(new[] { "user" }, Roles(body["messages"]!));
                // The schema becomes a tool's input_schema, and tool_choice forces that tool by
                // the schema name.
                Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Schema), body["tools"]![0]!["input_schema"]));
                Assert.Equal("meeting_report", (string?)body["tool_choice"]!["name"]);
                break;
            case AiProviderKind.Google:
                // The model is part of the Google path, and the key goes in a header rather than
                // the query.
                Assert.Equal("/v1beta/models/gemini-3.5-flash:generateContent", request.Path);
                Assert.Equal("key-1", request.Headers["x-goog-api-key"]);
                Assert.Equal("Write the report.", (string?)body["systemInstruction"]!["parts"]![0]!["text"]);
                Assert.Equal("application/json", (string?)body["generationConfig"]!["responseMimeType"]);
                // responseSchema takes no additionalProperties keyword.
                Assert.DoesNotContain("additionalProperties", body["generationConfig"]!["responseSchema"]!.ToJsonString());
                Assert.Equal("object", (string?)body["generationConfig"]!["responseSchema"]!["type"]);
                break;
        }
    }

    [Theory]
    [InlineData(AiProviderKind.OpenAI)]
    [InlineData(AiProviderKind.Anthropic)]
    [InlineData(AiProviderKind.Google)]
    public async Task ChatSendsTranscriptEarlierTurnsAndQuestionAndReturnsTheAnswer(AiProviderKind kind)
    {
        using var server = new LoopbackServer(_ => Reply(kind, "On Friday.", structured: false));
        var history = new[] { new TranscriptChatTurn("user", "Who spoke?"), new TranscriptChatTurn("assistant", "Ana.") };

        var answer = await new TranscriptChatService(server.CreateClient()).AskAsync(
            new TranscriptChatRequest("Ana: we ship Friday.", history, "When do we ship?", kind, "key-1"));

        Assert.Equal("On Friday.", answer);
        var body = JsonNode.Parse(Assert.Single(server.Requests).BodyText)!;
        // Each provider places the system text and the turns differently. The tuple gives the
        // system text, the list of turns and how to read one turn's text. For OpenAI the system
        // prompt is the first message, so the turns skip it.
        var (system, turns, contentOf) = kind switch
        {
            AiProviderKind.OpenAI => ((string?)body["messages"]![0]!["content"], body["messages"]!.AsArray().Skip(1),
                (Func<JsonNode, string?>)(t => (string?)t["content"])),
            AiProviderKind.Anthropic => ((string?)body["system"], body["messages"]!.AsArray(), t => (string?)t["content"]),
            _ => ((string?)body["systemInstruction"]!["parts"]![0]!["text"], body["contents"]!.AsArray(),
                t => (string?)t["parts"]![0]!["text"]),
        };
        // The transcript travels inside the system text, not as a turn.
        Assert.Contains("Ana: we ship Friday.", system);
        // The earlier turns keep their order, and the new question is the last user turn.
        Assert.Equal(new[] { "Who spoke?", "Ana.", "When do we ship?" }, turns.Select(t => contentOf(t!)));
        // Google names the assistant role "model".
        var assistantRole = kind == AiProviderKind.Google ? "model" : "assistant";
        Assert.Equal(new[] { "user", assistantRole, "user" }, turns.Select(t => (string?)t!["role"]));
        // Because of the ?? chain, all three structured-output settings must be absent from a chat
        // request.
        Assert.Null(body["response_format"] ?? body["tools"] ?? body["generationConfig"]);
    }

    [Fact]
    public async Task OpenAiRetriesWithoutTemperatureWhenTheModelRefusesIt()
    {
        // Any body that contains a temperature key gets this 400; the retry without it gets the
        // normal reply.
        using var server = new LoopbackServer(request => request.BodyText.Contains("\"temperature\"")
            ? LoopbackResponse.Json("{\"error\":{\"message\":\"Unsupported parameter: 'temperature' is not supported with this model.\"}}", 400)
            : Reply(AiProviderKind.OpenAI, "{\"summary\":\"ok\"}", structured: true));

        var json = await new AiProviderFactory(server.CreateClient()).Create(AiProviderKind.OpenAI)
            .GenerateStructuredJsonAsync(Structured);

        Assert.Equal("{\"summary\":\"ok\"}", json);
        // Exactly two requests: the refused one and the retry that left temperature out.
        Assert.Equal(2, server.Requests.Count);
        Assert.Null(JsonNode.Parse(server.Requests[1].BodyText)!["temperature"]);
    }

    private static IEnumerable<string?> Roles(JsonNode messages) => messages.AsArray().Select(m => (string?)m!["role"]);

    /// <summary>
    /// Builds each provider's success body: OpenAI in choices[0].message.content, Anthropic as a
    /// tool_use block whose input is the text parsed as JSON (so structured text must be valid
    /// JSON) or as a text block, and Google in candidates[0].content.parts[0].text.
    /// </summary>
    private static LoopbackResponse Reply(AiProviderKind kind, string text, bool structured)
    {
        var reply = kind switch
        {
            AiProviderKind.OpenAI => new JsonObject
            {
                ["choices"] = new JsonArray { new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text } } },
            },
            AiProviderKind.Anthropic => new JsonObject
            {
                ["content"] = new JsonArray
                {
                    structured
                        ? new JsonObject { ["type"] = "tool_use", ["id"] = "t1", ["name"] = "meeting_report", ["input"] = JsonNode.Parse(text) }
                        : new JsonObject { ["type"] = "text", ["text"] = text },
                },
            },
            _ => new JsonObject
            {
                ["candidates"] = new JsonArray
                {
                    new JsonObject { ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray { new JsonObject { ["text"] = text } } } },
                },
            },
        };
        return LoopbackResponse.Json(reply.ToJsonString());
    }
}
