/*
 * Provides the shared HTTP plumbing for AI report providers, while each subclass supplies its
 * provider kind, default model and structured generation call. Subclasses use ResolveModel to pick
 * the model, then pass a built request to SendAsync, which returns the parsed JSON body on
 * success. A failed response becomes an InvalidOperationException combining a status-specific hint
 * with any reason found in the error body. IsUnsupportedParameter lets subclasses recognize error
 * messages that reject a named parameter.
 */
using System.Net.Http.Json;
using System.Text.Json;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.Infrastructure.Providers;

internal abstract class HttpAiReportProvider : IAiReportProvider
{
    private readonly HttpClient _httpClient;

    protected HttpAiReportProvider(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Shared by subclasses for JSON serialization with camelCase property names.
    /// </summary>
    protected static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public abstract AiProviderKind ProviderKind { get; }
    public abstract string DefaultModel { get; }

    public abstract Task<string> GenerateStructuredJsonAsync(
        StructuredGenerationRequest request,
        CancellationToken cancellationToken);

    protected string ResolveModel(StructuredGenerationRequest request)
    {
        // A request model with any non-whitespace text wins and is trimmed, so " x " becomes "x";
        // null, empty or blank falls back to DefaultModel.
        if (!string.IsNullOrWhiteSpace(request.Model))
        {
            return request.Model.Trim();
        }

        return DefaultModel;
    }

    protected async Task<JsonDocument> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so error text can be added to the exception.
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var statusCode = (int)response.StatusCode;
            // Codes 401, 403 and 429 get specific hints; any other code reports both the enum name
            // and the number.
            var baseMessage = statusCode switch
            {
                401 => $"{ProviderKind} API key is invalid or unauthorized (401).",
                403 => $"{ProviderKind} access forbidden (403). Check your API key permissions.",
                429 => $"{ProviderKind} rate limit or quota exceeded (429).",
                _ => $"{ProviderKind} request failed with {response.StatusCode} ({statusCode}).",
            };

            var upstreamReason = ExtractUpstreamReason(payload);
            var message = string.IsNullOrWhiteSpace(upstreamReason)
                ? baseMessage
                : baseMessage + " " + upstreamReason;

            throw new InvalidOperationException(message);
        }

        // The caller owns the returned document and must dispose it; a success body that isn't
        // valid JSON makes Parse throw.
        return JsonDocument.Parse(payload);
    }

    private static string ExtractUpstreamReason(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return string.Empty;
        }

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // Checks error.message first, then error as a plain string, then a top-level message.
            if (root.TryGetProperty("error", out var errorProperty))
            {
                if (errorProperty.ValueKind == JsonValueKind.Object &&
                    errorProperty.TryGetProperty("message", out var messageProperty) &&
                    messageProperty.ValueKind == JsonValueKind.String)
                {
                    return messageProperty.GetString() ?? string.Empty;
                }

                if (errorProperty.ValueKind == JsonValueKind.String)
                {
                    return errorProperty.GetString() ?? string.Empty;
                }
            }

            if (root.TryGetProperty("message", out var topLevelMessage) &&
                topLevelMessage.ValueKind == JsonValueKind.String)
            {
                return topLevelMessage.GetString() ?? string.Empty;
            }
        }
        catch
        {
        }

        // Bodies that aren't JSON, or lack those fields, come here; e.g. a 300-character body is
        // cut to 240 characters plus "…".
        var trimmed = payload.Trim();
        return trimmed.Length > 240
            ? trimmed[..240] + "…"
            : trimmed;
    }

    protected static bool IsUnsupportedParameter(string message, string parameter)
    {
        // True only when both the phrase and the parameter name appear, ignoring case.
        return message.Contains("nsupported parameter", StringComparison.OrdinalIgnoreCase) &&
               message.Contains(parameter, StringComparison.OrdinalIgnoreCase);
    }
}
