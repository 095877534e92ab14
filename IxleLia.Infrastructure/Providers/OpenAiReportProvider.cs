/*
 * OpenAI's chat completions endpoint. A structured call asks for a strict json_schema response
 * format; when the model refuses the temperature parameter, the call is sent once more without it.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.Infrastructure.Providers;

internal sealed class OpenAiReportProvider : ConversationAiProvider
{
    private const string Endpoint = "https://api.openai.com/v1/chat/completions";

    public OpenAiReportProvider(HttpClient httpClient)
        : base(httpClient)
    {
    }

    public override AiProviderKind ProviderKind => AiProviderKind.OpenAI;

    /// <summary>The first OpenAI model of ModelCatalog.For in the App project.</summary>
    public override string DefaultModel => "gpt-5.4-mini";

    internal override async Task<string> ConverseAsync(
        string model,
        string systemInstruction,
        IReadOnlyList<TranscriptChatTurn> turns,
        string apiKey,
        StructuredGenerationRequest? structured,
        CancellationToken cancellationToken)
    {
        // Only structured calls send temperature on the first try. That is why the retry filter
        // also requires a structured request.
        try
        {
            return await SendOnceAsync(model, systemInstruction, turns, apiKey, structured, structured is not null, cancellationToken);
        }
        catch (InvalidOperationException ex) when (structured is not null && IsUnsupportedParameter(ex.Message, "temperature"))
        {
            // There is one retry, without temperature. If it also fails, its exception reaches the
            // caller.
            return await SendOnceAsync(model, systemInstruction, turns, apiKey, structured, false, cancellationToken);
        }
    }

    private async Task<string> SendOnceAsync(
        string model,
        string systemInstruction,
        IReadOnlyList<TranscriptChatTurn> turns,
        string apiKey,
        StructuredGenerationRequest? structured,
        bool withTemperature,
        CancellationToken cancellationToken)
    {
        // The system instruction is the first message, with role "system", and the turns follow it
        // in their given order.
        var messages = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = systemInstruction } };
        foreach (var turn in turns)
        {
            messages.Add(new JsonObject { ["role"] = turn.Role, ["content"] = turn.Content });
        }

        var body = new JsonObject { ["model"] = model, ["messages"] = messages };
        if (structured is not null)
        {
            body["response_format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject
                {
                    ["name"] = structured.SchemaName,
                    ["strict"] = true,
                    ["schema"] = JsonNode.Parse(structured.JsonSchema),
                },
            };
        }

        if (withTemperature)
        {
            // withTemperature is true only when structured is non-null, as both calls above pass
            // it, so the null-forgiving operator holds.
            body["temperature"] = structured!.Temperature;
        }

        using var request = PostJson(Endpoint, body);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var reply = await SendAsync(request, cancellationToken);
        // The answer is the first choice's message content. A null content gives an empty string,
        // and a reply without choices throws.
        return reply.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
    }
}
