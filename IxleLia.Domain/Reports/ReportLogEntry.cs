using System;

namespace IxleLia.Domain.Reports;

/// <summary>
/// One entry in <c>reports/log.json</c>.
/// </summary>
/// <param name="Id">Unique identifier, e.g. <c>2026-07-04-standup-a3f5b2</c>.</param>
/// <param name="Timestamp">When the report was generated (UTC).</param>
/// <param name="Topic">The captured topic string, possibly empty.</param>
/// <param name="MeetingMode">The mode the capture session ran in.</param>
/// <param name="Provider">The provider that processed the chunks.</param>
/// <param name="Model">The model the provider used, when known.</param>
/// <param name="ReportFilePath">Absolute path to the Markdown report on disk.</param>
/// <param name="AudioFilePath">Absolute path to the audio file, when known.</param>
/// <param name="TranscriptFilePath">Absolute path to the consolidated transcript.</param>
/// <param name="ChunkCount">Number of provider chunk requests fired.</param>
/// <param name="TranscriptCharCount">Total transcript characters processed.</param>
/// <param name="EstimatedInputTokens">Token estimate sent to the provider.</param>
/// <param name="EstimatedOutputTokens">Token estimate received back from the provider.</param>
/// <param name="EstimatedCostUsd">Cost estimate in US dollars. Zero is valid for local or unknown providers.</param>
/// <param name="Status">Lifecycle status: <c>completed</c>, <c>failed</c>, or <c>cancelled</c>.</param>
public sealed record ReportLogEntry(
    string Id,
    DateTimeOffset Timestamp,
    string Topic,
    string MeetingMode,
    string Provider,
    string Model,
    string ReportFilePath,
    string AudioFilePath,
    string TranscriptFilePath,
    int ChunkCount,
    int TranscriptCharCount,
    int EstimatedInputTokens,
    int EstimatedOutputTokens,
    double EstimatedCostUsd,
    string Status);
