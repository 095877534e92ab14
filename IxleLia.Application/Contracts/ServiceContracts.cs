/*
 * Contracts of the services behind the desktop program: settings and secrets, capture and
 * recording, transcription, the report log, templates, chat, updates, telemetry, the model
 * catalog and meeting detection.
 */
using IxleLia.Domain.Meetings;
using IxleLia.Domain.Reports;
using IxleLia.Domain.Templates;

namespace IxleLia.Application.Contracts;

public interface ISettingsStore
{
    /// <summary>Null when nothing is saved yet.</summary>
    Task<AppSettings?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}

public interface ISecretVault
{
    Task<string?> GetSecretAsync(string name, CancellationToken cancellationToken = default);
    /// <summary>An empty value removes the secret.</summary>
    Task StoreSecretAsync(string name, string value, CancellationToken cancellationToken = default);
}

public interface ILiveCaptureCapabilityService
{
    CaptureReadinessSnapshot GetSnapshot(MeetingMode meetingMode);
    bool RequestPermission();
}

public sealed record AudioCaptureProgress(double Level, TimeSpan Elapsed, string Status);

/// <summary>The primary recording and, when one was captured, the microphone sidecar.</summary>
public sealed record RecordingOutput(string PrimaryFilePath, string? MicrophoneFilePath);

public interface IAudioRecordingService
{
    Task StartAsync(MeetingMode meetingMode, string topic, IProgress<AudioCaptureProgress> progress, CancellationToken cancellationToken = default);
    Task<RecordingOutput> StopAsync(CancellationToken cancellationToken = default);
}

public enum TranscriptionAccuracy
{
    Fast,
    Balanced,
    High,
}

public sealed record TranscriptionResult(string TranscriptText, string AudioFilePath, string TranscriptFilePath, string Model);

public interface ITranscriptionService
{
    Task<TranscriptionResult> TranscribeAsync(string audioFilePath, CancellationToken cancellationToken = default);
    Task<TranscriptionResult> TranscribeConversationAsync(string systemAudioFilePath, string microphoneAudioFilePath, CancellationToken cancellationToken = default);
}

public interface IConfigurableTranscriptionService : ITranscriptionService
{
    event Action<long, long>? ModelDownloadProgress;
    event Action<string>? CloudFallbackUsed;
    void Configure(AiProviderKind provider, string? apiKey);
    void ConfigureAccuracy(TranscriptionAccuracy accuracy);
    void EnableCloudTranscription(bool enabled);
    string GetTranscriptionMethodLabel();
}

public interface IReportLogStore
{
    Task<IReadOnlyList<ReportLogEntry>> LoadAllAsync(CancellationToken cancellationToken = default);
    Task AppendAsync(ReportLogEntry entry, CancellationToken cancellationToken = default);
    Task DeleteAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>Gives the new topic to the entries whose report file is named by the old base name.</summary>
    Task RenameTopicAsync(string oldBaseName, string newTopic, CancellationToken cancellationToken = default);
}

public interface ITemplateStore
{
    Task<IReadOnlyList<ReportTemplate>> LoadAllAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ReportTemplate template, CancellationToken cancellationToken = default);
    Task DeleteAsync(string templateId, CancellationToken cancellationToken = default);
}

public sealed record TranscriptChatTurn(string Role, string Content);

public sealed record TranscriptChatRequest(
    string Transcript,
    IReadOnlyList<TranscriptChatTurn> History,
    string Question,
    AiProviderKind Provider,
    string ApiKey);

public interface ITranscriptChatService
{
    Task<string> AskAsync(TranscriptChatRequest request, CancellationToken cancellationToken = default);
}

/// <summary>A downloadable build named by the update feed, with its SHA-256 in hex.</summary>
public sealed record UpdateArtifact(string Url, string Sha256);

public sealed record UpdateInfo(string LatestVersion, string ReleaseUrl, string ReleaseNotes, UpdateArtifact? Artifact);

public interface IUpdateChecker
{
    /// <summary>Null when the running version is the newest.</summary>
    Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default);
}

public enum UpdateStage
{
    Downloading,
    Verifying,
    Installing,
    Restarting,
}

public sealed record UpdateProgress(UpdateStage Stage, double Fraction);

public interface IUpdateInstaller
{
    bool IsSupported { get; }
    /// <summary>Null when the swap is prepared, else an error text.</summary>
    Task<string?> InstallAsync(UpdateArtifact artifact, IProgress<UpdateProgress> progress, CancellationToken cancellationToken = default);
}

public sealed record TelemetrySnapshot(string AppVersion, string Os, int TrialDay, bool Licensed);

public interface ITelemetryService
{
    bool IsEnabled { get; }
    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
    Task PingAsync(TelemetrySnapshot snapshot, CancellationToken cancellationToken = default);
}

public interface IModelCatalogService
{
}

public interface IMeetingDetector
{
    event Action<string>? MeetingDetected;
    void Start();
    void Stop();
}
