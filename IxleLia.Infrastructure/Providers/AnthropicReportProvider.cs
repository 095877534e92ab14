/*
 * Anthropic's messages endpoint. A structured call offers one tool whose input schema is the
 * requested schema and forces the model to use it; the tool input is the JSON returned. A chat
 * reply is its text blocks joined.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.Infrastructure.Providers;

internal sealed class AnthropicReportProvider : ConversationAiProvider
{
    private const string Endpoint = "https://api.anthropic.com/v1/messages";

    public AnthropicReportProvider(HttpClient httpClient)
        : base(httpClient)
    {
    }

    public override AiProviderKind ProviderKind => AiProviderKind.Anthropic;

    /// <summary>The first Anthropic model of ModelCatalog.For in the App project.</summary>
    public override string DefaultModel => "claude-sonnet-5";

    internal override async Task<string> ConverseAsync(
        string model,
        string systemInstruction,
        IReadOnlyList<TranscriptChatTurn> turns,
        string apiKey,
        StructuredGenerationRequest? structured,
        CancellationToken cancellationToken)
    {
        // Turn roles pass through unchanged. The system instruction is not a message here; it goes
        // in the separate "system" field.
        var messages = new JsonArray();
        foreach (var turn in turns)
        {
            messages.Add(new JsonObject { ["role"] = turn.Role, ["content"] = turn.Content });
        }

        var body = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = structured is null ? 4096 : 16000,
            ["system"] = systemInstruction,
            ["messages"] = messages,
        };
        if (structured is not null)
        {
            // Temperature is sent only for structured calls, so chat uses the service default.
            body["temperature"] = structured.Temperature;
            body["tools"] = new JsonArray
            {
                new JsonObject
                {
                    // The tool is named after the schema, and tool_choice below forces that exact
                    // tool. The model's answer should therefore arrive as a tool_use block whose
                    // input fits the schema.
                    ["name"] = structured.SchemaName,
                    ["description"] = "Records the result in the required structure.",
                    ["input_schema"] = JsonNode.Parse(structured.JsonSchema),
                },
            };
            body["tool_choice"] = new JsonObject { ["type"] = "tool", ["name"] = structured.SchemaName };
        }

        using var request = PostJson(Endpoint, body);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        using var reply = await SendAsync(request, cancellationToken);

        // A reply without a "content" array throws KeyNotFoundException here.
        var blocks = reply.RootElement.GetProperty("content").EnumerateArray().ToList();
        // FirstOrDefault over JsonElement values yields a default element with ValueKind Undefined
        // when no tool_use block exists. That is why the object check below is needed.
        var toolUse = blocks.FirstOrDefault(b => b.GetProperty("type").GetString() == "tool_use");
        if (structured is not null && toolUse.ValueKind == JsonValueKind.Object)
        {
            // GetRawText returns the tool input's JSON text as it appeared in the reply.
            return toolUse.GetProperty("input").GetRawText();
        }

        // This covers chat and also a structured reply with no tool_use block. Text blocks are
        // concatenated in order, and no text blocks give an empty string.
        return string.Concat(blocks
            .Where(b => b.GetProperty("type").GetString() == "text")
            .Select(b => b.GetProperty("text").GetString()));
    }
}
