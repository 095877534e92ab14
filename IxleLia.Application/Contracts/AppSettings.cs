/*
 * One immutable record holds the saved user settings, and its trailing parameters have defaults,
 * so callers can leave them out.
 */
using IxleLia.Domain.Meetings;

namespace IxleLia.Application.Contracts;

/// <summary>
/// Being a record, two settings values compare equal when every member matches.
/// </summary>
public sealed record AppSettings(
    MeetingMode LastMeetingMode,
    AiProviderKind LastProvider,
    string OutputDirectory,
    string Topic,
    string MiniPrompt,
    string TranscriptFilePath,
    string UiLanguage = "en",
    string ReportLanguage = "",
    string EnabledLanguages = "",
    string PreferredModels = "",
    string TranscriptionAccuracy = "Fast",
    bool MeetingDetectionEnabled = true,
    bool CloudTranscriptionEnabled = false);
