/*
 * Immutable record with value equality that holds one chunk's findings; Summary may be null, and
 * action items are plain strings.
 */
namespace IxleLia.Domain.Reports;

public sealed record ChunkAnalysis(
    string? Summary,
    IReadOnlyList<string> MainTopics,
    IReadOnlyList<string> Decisions,
    IReadOnlyList<string> ActionItems,
    IReadOnlyList<string> RisksAndOpenQuestions,
    IReadOnlyList<string> FollowUpTopics);
