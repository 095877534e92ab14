/*
 * Runs local Whisper.net transcription, lazily downloading and loading a GGML model chosen by the
 * configured accuracy. Both public methods go through TranscribeSegmentsAsync, which gets the
 * factory from GetFactoryAsync, runs a language-detecting processor over the file and keeps
 * non-blank trimmed segments. Single-file output joins those segments line by line, and
 * conversation output merges two tracks with ConversationMerger. Transcripts are written beside
 * the audio as .transcript.txt, and each result reports the model file path. ConfigureAccuracy
 * drops the current factory so that the next call loads the matching model.
 */
using System.Text;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Transcript;
using IxleLia.Infrastructure.Http;
using Whisper.net;
using Whisper.net.Ggml;

namespace IxleLia.Infrastructure.Transcription;

public sealed class WhisperTranscriptionService : ITranscriptionService
{
    /// <summary>
    /// Static, so downloads and model loads are serialized across all instances, while each
    /// instance keeps its own factory.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private WhisperFactory? _factory;
    /// <summary>
    /// Set whenever a factory is built and reported as the model label in results.
    /// </summary>
    private string? _modelPath;
    /// <summary>
    /// Holds the enum default until configured; ModelFor maps anything other than Balanced or High
    /// to the base model.
    /// </summary>
    private TranscriptionAccuracy _accuracy;

    public event Action<long, long>? ModelDownloadProgress;

    public void ConfigureAccuracy(TranscriptionAccuracy accuracy)
    {
        // Setting the same value again is a no-op, so the loaded model is kept.
        if (_accuracy == accuracy)
        {
            return;
        }

        _accuracy = accuracy;
        // Disposing and clearing the factory makes GetFactoryAsync rebuild it from the model for
        // the new accuracy.
        _factory?.Dispose();
        _factory = null;
    }

    public async Task<TranscriptionResult> TranscribeAsync(string audioFilePath, CancellationToken cancellationToken)
    {
        var segments = await TranscribeSegmentsAsync(audioFilePath, cancellationToken);
        var transcript = new StringBuilder();
        foreach (var segment in segments)
        {
            transcript.AppendLine(segment.Text);
        }

        // Trim removes the newline left by the last AppendLine, so segments "Hi" and "there" give
        // "Hi", a newline, then "there".
        var transcriptText = transcript.ToString().Trim();
        var transcriptFilePath = Path.ChangeExtension(audioFilePath, ".transcript.txt");
        await File.WriteAllTextAsync(transcriptFilePath, transcriptText, cancellationToken);

        return new TranscriptionResult(transcriptText, audioFilePath, transcriptFilePath, _modelPath ?? string.Empty);
    }

    public async Task<TranscriptionResult> TranscribeConversationAsync(
        string systemAudioFilePath,
        string microphoneAudioFilePath,
        CancellationToken cancellationToken)
    {
        // The two tracks are processed one after the other with the same factory.
        var systemSegments = await TranscribeSegmentsAsync(systemAudioFilePath, cancellationToken);
        var microphoneSegments = await TranscribeSegmentsAsync(microphoneAudioFilePath, cancellationToken);
        var transcriptText = ConversationMerger.Merge(systemSegments, microphoneSegments);
        var transcriptFilePath = Path.ChangeExtension(systemAudioFilePath, ".transcript.txt");

        await File.WriteAllTextAsync(transcriptFilePath, transcriptText, cancellationToken);

        return new TranscriptionResult(transcriptText, systemAudioFilePath, transcriptFilePath, _modelPath ?? string.Empty);
    }

    private async Task<List<TimedSegment>> TranscribeSegmentsAsync(string audioFilePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(audioFilePath))
        {
            throw new FileNotFoundException("Audio file could not be found for transcription.", audioFilePath);
        }

        var factory = await GetFactoryAsync(cancellationToken);
        // A new processor is built for each file and disposed after it, so language is detected
        // separately for each file.
        await using var processor = factory
            .CreateBuilder()
            .WithLanguageDetection()
            .Build();

        await using var stream = File.OpenRead(audioFilePath);
        var segments = new List<TimedSegment>();
        await foreach (var segment in processor.ProcessAsync(stream, cancellationToken))
        {
            if (!string.IsNullOrWhiteSpace(segment.Text))
            {
                segments.Add(new TimedSegment(segment.Start, segment.End, segment.Text.Trim()));
            }
        }

        return segments;
    }

    private static (GgmlType Type, string FileName) ModelFor(TranscriptionAccuracy accuracy) => accuracy switch
    {
        TranscriptionAccuracy.Balanced => (GgmlType.Small, "ggml-small.bin"),
        TranscriptionAccuracy.High => (GgmlType.LargeV3Turbo, "ggml-large-v3-turbo.bin"),
        _ => (GgmlType.Base, "ggml-base.bin")
    };

    private async Task<WhisperFactory> GetFactoryAsync(CancellationToken cancellationToken)
    {
        // Fast path that skips the gate once a factory exists.
        if (_factory is not null)
        {
            return _factory;
        }

        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after the gate is acquired, because another caller may have built the
            // factory while this one waited.
            if (_factory is not null)
            {
                return _factory;
            }

            // Models live under the user's roaming application-data folder in IxleLia/models.
            var modelRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxleLia",
                "models");
            Directory.CreateDirectory(modelRoot);

            var (ggmlType, modelFileName) = ModelFor(_accuracy);
            _modelPath = Path.Combine(modelRoot, modelFileName);
            // An existing file at the final path is used as is; only a missing model is
            // downloaded.
            if (!File.Exists(_modelPath))
            {
                // Downloading to a .partial file and moving it afterwards keeps an interrupted
                // download from leaving a file at the final path, which would otherwise be loaded
                // as complete next time.
                var tempPath = _modelPath + ".partial";
                await using (var modelStream = await new WhisperGgmlDownloader(ServiceBaseUrlHandler.CreateClient(TimeSpan.FromHours(1))).GetGgmlModelAsync(ggmlType, QuantizationType.NoQuantization, cancellationToken))
                await using (var fileWriter = File.Create(tempPath))
                {
                    // -1 tells progress handlers the total size is unknown when the stream cannot
                    // report its length.
                    var total = modelStream.CanSeek ? modelStream.Length : -1;
                    var buffer = new byte[64 * 1024];
                    long downloaded = 0;
                    int read;
                    while ((read = await modelStream.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await fileWriter.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        downloaded += read;
                        // Raised after each chunk of up to 64 KiB, with the running byte count.
                        ModelDownloadProgress?.Invoke(downloaded, total);
                    }
                }

                File.Move(tempPath, _modelPath, overwrite: true);
            }

            _factory = WhisperFactory.FromPath(_modelPath);
            return _factory;
        }
        finally
        {
            // Released in finally so that a failed or cancelled download does not block later
            // callers.
            Gate.Release();
        }
    }
}
