/*
 * Answers a question about one meeting: the transcript goes into the system instruction, the
 * earlier turns and the question follow as the conversation, and the selected provider's default
 * model answers in plain text.
 */
using IxleLia.Application.Contracts;

namespace IxleLia.Infrastructure.Providers;

public sealed class TranscriptChatService : ITranscriptChatService
{
    private const string Instruction =
        "You answer questions about one meeting using only its transcript below. " +
        "When the transcript does not tell, say so. Answer in the language of the question.";

    private readonly AiProviderFactory _providerFactory;

    public TranscriptChatService(HttpClient httpClient)
    {
        _providerFactory = new AiProviderFactory(httpClient);
    }

    public Task<string> AskAsync(TranscriptChatRequest request, CancellationToken cancellationToken = default)
    {
        var provider = (ConversationAiProvider)_providerFactory.Create(request.Provider);
        var turns = request.History.Append(new TranscriptChatTurn("user", request.Question)).ToList();
        return provider.ConverseAsync(
            provider.DefaultModel,
            Instruction + "\n\nTranscript:\n" + request.Transcript,
            turns,
            request.ApiKey,
            null,
            cancellationToken);
    }
}
