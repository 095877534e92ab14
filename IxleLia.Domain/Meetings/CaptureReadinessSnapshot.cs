namespace IxleLia.Domain.Meetings;

/// <summary>
/// User-visible snapshot of whether IxleLia can safely begin live capture
/// with the current OS, provider, and privacy settings.
/// </summary>
public sealed record CaptureReadinessSnapshot(
    LiveCaptureReadiness Readiness,
    string Title,
    string Detail,
    string RecommendedAction,
    bool SupportsSystemAudio,
    bool SupportsMicrophone);
