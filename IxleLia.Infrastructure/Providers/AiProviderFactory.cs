/*
 * Creates the report provider of each AiProviderKind over the one HttpClient it was given.
 */
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.Infrastructure.Providers;

public sealed class AiProviderFactory : IAiProviderFactory
{
    private readonly HttpClient _httpClient;

    public AiProviderFactory(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Every call returns a new provider over the same HttpClient. A value outside the three named
    /// kinds, such as (AiProviderKind)7, throws ArgumentOutOfRangeException.
    /// </summary>
    public IAiReportProvider Create(AiProviderKind provider) => provider switch
    {
        AiProviderKind.OpenAI => new OpenAiReportProvider(_httpClient),
        AiProviderKind.Anthropic => new AnthropicReportProvider(_httpClient),
        AiProviderKind.Google => new GeminiReportProvider(_httpClient),
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null),
    };
}
