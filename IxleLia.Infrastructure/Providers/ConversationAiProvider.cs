/*
 * The part the three provider classes share: a structured call is one conversation whose single
 * user turn is the prompt, with the request's schema and temperature; a transcript chat is the same
 * conversation call with several turns, no schema and the provider's default temperature. Bodies
 * go out as plain JSON text with a known length.
 */
using System.Text;
using System.Text.Json.Nodes;
using IxleLia.Application.Contracts;

namespace IxleLia.Infrastructure.Providers;

internal abstract class ConversationAiProvider : HttpAiReportProvider
{
    protected ConversationAiProvider(HttpClient httpClient)
        : base(httpClient)
    {
    }

    public override Task<string> GenerateStructuredJsonAsync(
        StructuredGenerationRequest request,
        CancellationToken cancellationToken = default) =>
        ConverseAsync(
            ResolveModel(request),
            request.SystemInstruction,
            new[] { new TranscriptChatTurn("user", request.UserPrompt) },
            request.ApiKey,
            request,
            cancellationToken);

    /// <summary>
    /// Sends the turns ("user" or "assistant") after the system instruction and returns the reply
    /// text; with a structured request, the reply is the JSON its schema asks for.
    /// </summary>
    internal abstract Task<string> ConverseAsync(
        string model,
        string systemInstruction,
        IReadOnlyList<TranscriptChatTurn> turns,
        string apiKey,
        StructuredGenerationRequest? structured,
        CancellationToken cancellationToken);

    protected static HttpRequestMessage PostJson(string url, JsonObject body) =>
        new(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
}
