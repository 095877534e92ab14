/*
 * Immutable report record whose lists are exposed through read-only interfaces; the shared Empty
 * instance is a starting value with every list empty.
 */
namespace IxleLia.Domain.Reports;

public sealed record MeetingReport(
    string ReportLanguage,
    string Summary,
    IReadOnlyList<string> MainTopics,
    IReadOnlyList<string> Decisions,
    IReadOnlyList<MeetingActionItem> ActionItems,
    IReadOnlyList<string> RisksAndOpenQuestions,
    IReadOnlyList<string> FollowUpTopics,
    IReadOnlyList<string> ConfidenceNotes)
{
    /// <summary>
    /// Built once and shared: its zero-length arrays let callers enumerate without null checks, and
    /// with-expressions produce changed copies while Empty stays the same.
    /// </summary>
    public static MeetingReport Empty { get; } =
        new(
            ReportLanguage: "en",
            Summary: string.Empty,
            MainTopics: Array.Empty<string>(),
            Decisions: Array.Empty<string>(),
            ActionItems: Array.Empty<MeetingActionItem>(),
            RisksAndOpenQuestions: Array.Empty<string>(),
            FollowUpTopics: Array.Empty<string>(),
            ConfidenceNotes: Array.Empty<string>());
}
