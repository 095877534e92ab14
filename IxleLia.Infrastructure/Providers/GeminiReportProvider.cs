/*
 * Google's Gemini generateContent endpoint. A structured call asks for application/json with the
 * requested schema as responseSchema, less the additionalProperties keywords that field does not
 * accept. The reply is the first candidate's text parts joined.
 */
using System.Text.Json.Nodes;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.Infrastructure.Providers;

internal sealed class GeminiReportProvider : ConversationAiProvider
{
    private const string EndpointBase = "https://generativelanguage.googleapis.com/v1beta/models/";

    public GeminiReportProvider(HttpClient httpClient)
        : base(httpClient)
    {
    }

    public override AiProviderKind ProviderKind => AiProviderKind.Google;

    /// <summary>The first Google model of ModelCatalog.For in the App project.</summary>
    public override string DefaultModel => "gemini-3.5-flash";

    internal override async Task<string> ConverseAsync(
        string model,
        string systemInstruction,
        IReadOnlyList<TranscriptChatTurn> turns,
        string apiKey,
        StructuredGenerationRequest? structured,
        CancellationToken cancellationToken)
    {
        var contents = new JsonArray();
        foreach (var turn in turns)
        {
            // Gemini knows only "user" and "model": "assistant" maps to "model" and every other
            // role maps to "user".
            contents.Add(new JsonObject
            {
                ["role"] = turn.Role == "assistant" ? "model" : "user",
                ["parts"] = new JsonArray { new JsonObject { ["text"] = turn.Content } },
            });
        }

        // The system instruction is sent as its own content with one text part, apart from the
        // conversation turns.
        var body = new JsonObject
        {
            ["systemInstruction"] = new JsonObject
            {
                ["parts"] = new JsonArray { new JsonObject { ["text"] = systemInstruction } },
            },
            ["contents"] = contents,
        };
        if (structured is not null)
        {
            // Chat sends no generationConfig, so the service defaults apply. A structured call
            // parses a fresh node tree from the schema text, so stripping it leaves the request's
            // string unchanged.
            body["generationConfig"] = new JsonObject
            {
                ["temperature"] = structured.Temperature,
                ["responseMimeType"] = "application/json",
                ["responseSchema"] = WithoutAdditionalProperties(JsonNode.Parse(structured.JsonSchema)),
            };
        }

        // The model name is escaped as one path segment, so "gemini-3.5-flash" gives
        // ".../models/gemini-3.5-flash:generateContent". A slash in a name would become %2F.
        using var request = PostJson(EndpointBase + Uri.EscapeDataString(model) + ":generateContent", body);
        request.Headers.Add("x-goog-api-key", apiKey);
        using var reply = await SendAsync(request, cancellationToken);

        if (!reply.RootElement.TryGetProperty("candidates", out var candidates) ||
            candidates.GetArrayLength() == 0 ||
            !candidates[0].TryGetProperty("content", out var content))
        {
            // Since ProviderKind is Google, the message reads "Google returned no content.". This
            // covers a missing or empty candidates list, or a first candidate without content.
            throw new InvalidOperationException($"{ProviderKind} returned no content.");
        }

        // A part without text maps to null, which string.Concat treats as empty. A content object
        // without "parts" throws KeyNotFoundException.
        return string.Concat(content.GetProperty("parts").EnumerateArray()
            .Select(part => part.TryGetProperty("text", out var text) ? text.GetString() : null));
    }

    /// <summary>
    /// Walks the tree recursively, removing the keyword from every object at any depth, and returns
    /// the same node changed in place. For example,
    /// {"type":"object","additionalProperties":false,"properties":{"a":{"type":"object","additionalProperties":false}}}
    /// loses both occurrences. A null node passes through.
    /// </summary>
    private static JsonNode? WithoutAdditionalProperties(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // The removal happens before the loop starts, so the object is not changed while it is
            // being enumerated.
            obj.Remove("additionalProperties");
            foreach (var property in obj)
            {
                WithoutAdditionalProperties(property.Value);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                WithoutAdditionalProperties(item);
            }
        }

        return node;
    }
}
