/*
 * Sends audio either to a cloud speech endpoint (OpenAI's audio transcription API or Google's
 * Gemini generateContent) or to a wrapped WhisperTranscriptionService. The choice comes from state
 * set through Configure and EnableCloudTranscription. The cloud is tried only when it is enabled,
 * the key is not blank and the provider is OpenAI or Google; any exception on that path raises
 * CloudFallbackUsed with its message and reruns the request locally. Single-file cloud results are
 * written beside the audio by SaveTranscript. Conversation transcription uses timed OpenAI
 * segments merged by ConversationMerger, and otherwise hands the whole job to the local service.
 * Accuracy settings and download-progress subscriptions are forwarded to the local instance, which
 * owns the model.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;
using IxleLia.Domain.Transcript;

namespace IxleLia.Infrastructure.Transcription;

/// <summary>
/// Cloud-hybrid transcription service that uses a cloud provider when an API key
/// is available and falls back to local Whisper.net otherwise.
/// </summary>
public sealed class CloudTranscriptionService : IConfigurableTranscriptionService
{
    /// <summary>
    /// Checked before OpenAI uploads: 25 × 1024 × 1024 = 26,214,400 bytes, so a file one byte
    /// larger is rejected or sent to the local path; the Gemini path does not check it.
    /// </summary>
    private const long MaxFileSizeBytes = 25L * 1024 * 1024; // 25 MB
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Built here rather than injected, so every local path and the forwarded accuracy and progress
    /// members share this one instance and its loaded model.
    /// </summary>
    private readonly WhisperTranscriptionService _localFallback;
    private AiProviderKind _provider;
    private string? _apiKey;
    /// <summary>
    /// Starts false, so until EnableCloudTranscription(true) is called every request goes local
    /// whatever key is set.
    /// </summary>
    private bool _cloudEnabled;

    public CloudTranscriptionService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        _localFallback = new WhisperTranscriptionService();
    }

    /// <summary>
    /// Only stores the values and validates nothing; a null or whitespace key is treated as "no
    /// cloud" at each call.
    /// </summary>
    public void Configure(AiProviderKind provider, string? apiKey)
    {
        _provider = provider;
        _apiKey = apiKey;
    }

    public void ConfigureAccuracy(TranscriptionAccuracy accuracy) => _localFallback.ConfigureAccuracy(accuracy);

    public void EnableCloudTranscription(bool enabled) => _cloudEnabled = enabled;

    /// <summary>
    /// The custom add and remove pass handlers straight to the local service, so they receive
    /// (bytes downloaded, total or -1) while its model file downloads.
    /// </summary>
    public event Action<long, long>? ModelDownloadProgress
    {
        add => _localFallback.ModelDownloadProgress += value;
        remove => _localFallback.ModelDownloadProgress -= value;
    }

    /// <summary>
    /// Repeats the routing checks of TranscribeAsync so the label names the path tried first; it
    /// does not reflect a later fallback after a cloud failure.
    /// </summary>
    public string GetTranscriptionMethodLabel()
    {
        if (!_cloudEnabled || string.IsNullOrWhiteSpace(_apiKey))
            return "Transcribing locally with Whisper...";
        return _provider switch
        {
            AiProviderKind.OpenAI => "Transcribing with OpenAI Whisper API...",
            AiProviderKind.Google => "Transcribing with Gemini AI...",
            _ => "Transcribing locally with Whisper..."
        };
    }

    /// <summary>
    /// Raised with the exception message just before the local retry. It is not raised when the
    /// single-file OpenAI path finds an oversized file, because that path returns the local result
    /// directly.
    /// </summary>
    public event Action<string>? CloudFallbackUsed;

    public async Task<TranscriptionResult> TranscribeAsync(string audioFilePath, CancellationToken cancellationToken)
    {
        // Checked before the try block, so a missing file surfaces as FileNotFoundException
        // instead of being caught and retried locally.
        if (!File.Exists(audioFilePath))
            throw new FileNotFoundException("Audio file not found.", audioFilePath);

        if (!_cloudEnabled || string.IsNullOrWhiteSpace(_apiKey))
        {
            return await _localFallback.TranscribeAsync(audioFilePath, cancellationToken);
        }

        // Any provider other than OpenAI or Google goes local without raising CloudFallbackUsed.
        if (_provider != AiProviderKind.OpenAI && _provider != AiProviderKind.Google)
        {
            return await _localFallback.TranscribeAsync(audioFilePath, cancellationToken);
        }

        try
        {
            return _provider switch
            {
                AiProviderKind.OpenAI => await TranscribeWithOpenAiAsync(audioFilePath, cancellationToken),
                AiProviderKind.Google => await TranscribeWithGeminiAsync(audioFilePath, cancellationToken),
                _ => await _localFallback.TranscribeAsync(audioFilePath, cancellationToken)
            };
        }
        catch (Exception ex)
        {
            // Cloud transcription failed — fall back to local Whisper
            CloudFallbackUsed?.Invoke(ex.Message);
            // The catch is not filtered by type, so any failure in the cloud call, including a
            // cancelled HTTP request, leads here with the same token.
            return await _localFallback.TranscribeAsync(audioFilePath, cancellationToken);
        }
    }

    public async Task<TranscriptionResult> TranscribeConversationAsync(
        string systemAudioFilePath,
        string microphoneAudioFilePath,
        CancellationToken cancellationToken)
    {
        // A missing system-audio file throws before any routing is chosen.
        if (!File.Exists(systemAudioFilePath))
            throw new FileNotFoundException("Audio file not found.", systemAudioFilePath);

        // Unlike TranscribeAsync, only OpenAI takes the cloud path here; a Google provider goes
        // straight to local conversation transcription.
        if (_cloudEnabled && !string.IsNullOrWhiteSpace(_apiKey) && _provider == AiProviderKind.OpenAI)
        {
            try
            {
                // The two files are uploaded one after the other; a failure in either, including
                // the size check, abandons both and the whole conversation is redone locally.
                var systemSegments = await TranscribeSegmentsWithOpenAiAsync(systemAudioFilePath, cancellationToken);
                var microphoneSegments = await TranscribeSegmentsWithOpenAiAsync(microphoneAudioFilePath, cancellationToken);
                var merged = ConversationMerger.Merge(systemSegments, microphoneSegments);
                // The transcript file is named after the system-audio file.
                return await SaveTranscript(systemAudioFilePath, merged, "openai-whisper-api", cancellationToken);
            }
            catch (Exception ex)
            {
                // After the event is raised, control falls through to the local call below.
                CloudFallbackUsed?.Invoke(ex.Message);
            }
        }

        return await _localFallback.TranscribeConversationAsync(systemAudioFilePath, microphoneAudioFilePath, cancellationToken);
    }

    /// <summary>
    /// Throws instead of falling back when the file is too large, so the caller's catch handles the
    /// fallback for both tracks together.
    /// </summary>
    private async Task<List<TimedSegment>> TranscribeSegmentsWithOpenAiAsync(string audioFilePath, CancellationToken cancellationToken)
    {
        var fileInfo = new FileInfo(audioFilePath);
        if (fileInfo.Length > MaxFileSizeBytes)
            throw new InvalidOperationException("Audio file exceeds the 25 MB OpenAI upload limit.");

        using var content = new MultipartFormDataContent();
        await using var audioStream = File.OpenRead(audioFilePath);
        var fileContent = new StreamContent(audioStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        content.Add(fileContent, "file", Path.GetFileName(audioFilePath));
        content.Add(new StringContent("whisper-1"), "model");
        // verbose_json makes the response carry per-segment start and end times, which are parsed
        // below.
        content.Add(new StringContent("verbose_json"), "response_format");

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/audio/transcriptions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Content = content;

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        // The message carries only the status code, not the response body.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"OpenAI Whisper API: {response.StatusCode}");

        var segments = new List<TimedSegment>();
        using var doc = JsonDocument.Parse(responseBody);
        // Prefers the timed segments array and uses the top-level text only when that array is
        // absent or not an array.
        if (doc.RootElement.TryGetProperty("segments", out var jsonSegments) && jsonSegments.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in jsonSegments.EnumerateArray())
            {
                // Segments with missing or blank text are dropped, and kept text is trimmed.
                var text = item.TryGetProperty("text", out var textProperty) ? textProperty.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }
                // A missing start becomes 0 and a missing end equals start; a segment with only
                // start 4.2 gives a zero-length span at 4.2 s.
                var start = item.TryGetProperty("start", out var startProperty) ? startProperty.GetDouble() : 0;
                var end = item.TryGetProperty("end", out var endProperty) ? endProperty.GetDouble() : start;
                segments.Add(new TimedSegment(TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end), text.Trim()));
            }
        }
        else if (doc.RootElement.TryGetProperty("text", out var textOnly))
        {
            // A text-only body yields a single segment at time zero, whose text may be empty.
            segments.Add(new TimedSegment(TimeSpan.Zero, TimeSpan.Zero, textOnly.GetString()?.Trim() ?? string.Empty));
        }

        return segments;
    }

    private async Task<TranscriptionResult> TranscribeWithOpenAiAsync(string audioFilePath, CancellationToken cancellationToken)
    {
        var fileInfo = new FileInfo(audioFilePath);
        // An oversized file goes local directly, so no exception is thrown and CloudFallbackUsed
        // is not raised.
        if (fileInfo.Length > MaxFileSizeBytes)
        {
            // File too large, fall back to local
            return await _localFallback.TranscribeAsync(audioFilePath, cancellationToken);
        }

        using var content = new MultipartFormDataContent();
        await using var audioStream = File.OpenRead(audioFilePath);
        var fileContent = new StreamContent(audioStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        content.Add(fileContent, "file", Path.GetFileName(audioFilePath));
        content.Add(new StringContent("whisper-1"), "model");
        // With the plain text format the response body is the transcript itself, so it is saved
        // after trimming with no JSON parsing.
        content.Add(new StringContent("text"), "response_format");

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/audio/transcriptions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Content = content;

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"OpenAI Whisper API: {response.StatusCode}");

        return await SaveTranscript(audioFilePath, responseBody.Trim(), "openai-whisper-api", cancellationToken);
    }

    private async Task<TranscriptionResult> TranscribeWithGeminiAsync(string audioFilePath, CancellationToken cancellationToken)
    {
        // The whole file is read into memory and base64-encoded, which takes 4 characters per 3
        // bytes.
        var audioBytes = await File.ReadAllBytesAsync(audioFilePath, cancellationToken);
        var base64Audio = Convert.ToBase64String(audioBytes);

        // Serialized with default System.Text.Json options, so property names such as inline_data
        // and mime_type are sent exactly as written.
        var payload = new
        {
            systemInstruction = new
            {
                parts = new object[]
                {
                    new
                    {
                        text = "You are a precise audio transcription engine. Transcribe the audio exactly as spoken. Output ONLY the raw transcript text, nothing else. No headers, no formatting, no explanations."
                    }
                }
            },
            contents = new object[]
            {
                new
                {
                    role = "user",
                    parts = new object[]
                    {
                        new
                        {
                            inline_data = new
                            {
                                mime_type = "audio/wav",
                                data = base64Audio
                            }
                        },
                        new
                        {
                            text = "Transcribe this audio recording. Output only the spoken words."
                        }
                    }
                }
            },
            generationConfig = new
            {
                temperature = 0.1
            }
        };

        var model = "gemini-3.5-flash";
        var endpoint = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent";
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        // The key is sent in a request header, not in the query string.
        request.Headers.Add("x-goog-api-key", _apiKey);
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Gemini transcription: {response.StatusCode}");

        // If no transcript text is found, ExtractGeminiText throws, and the caller's catch turns
        // that into a local fallback.
        var transcript = ExtractGeminiText(JsonDocument.Parse(responseBody));
        return await SaveTranscript(audioFilePath, transcript, "gemini-audio", cancellationToken);
    }

    /// <summary>
    /// Returns the first string text part that is not flagged as a thought, scanning candidates and
    /// their parts in order, and ignores everything after it; for parts [{thought:true,…},{text:"
    /// Hello "}] the result is "Hello".
    /// </summary>
    private static string ExtractGeminiText(JsonDocument doc)
    {
        var root = doc.RootElement;
        if (root.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array)
        {
            foreach (var candidate in candidates.EnumerateArray())
            {
                if (candidate.TryGetProperty("content", out var content) &&
                    content.TryGetProperty("parts", out var parts) &&
                    parts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var part in parts.EnumerateArray())
                    {
                        // Parts flagged thought:true are skipped so that reasoning text is not
                        // taken as the transcript.
                        if (part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True)
                        {
                            continue;
                        }

                        if (part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                        {
                            return text.GetString()?.Trim() ?? string.Empty;
                        }
                    }
                }
            }
        }

        // Reached when no candidate has a usable part, including when the candidates array is
        // empty or missing.
        throw new InvalidOperationException("Gemini response did not contain transcript text.");
    }

    /// <summary>
    /// Writes next to the audio and overwrites any earlier transcript; ChangeExtension replaces
    /// only the last extension, so meeting.wav becomes meeting.transcript.txt.
    /// </summary>
    private static async Task<TranscriptionResult> SaveTranscript(string audioFilePath, string transcriptText, string modelLabel, CancellationToken cancellationToken)
    {
        var transcriptFilePath = Path.ChangeExtension(audioFilePath, ".transcript.txt");
        await File.WriteAllTextAsync(transcriptFilePath, transcriptText, cancellationToken);
        return new TranscriptionResult(transcriptText, audioFilePath, transcriptFilePath, modelLabel);
    }
}
