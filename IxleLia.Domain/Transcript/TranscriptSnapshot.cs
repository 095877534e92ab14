namespace IxleLia.Domain.Transcript;

/// <summary>
/// Owns the raw transcript text, the normalized text body, and the derived chunks.
/// </summary>
public sealed record TranscriptSnapshot(
    string RawText,
    string NormalizedText,
    IReadOnlyList<TranscriptChunk> Chunks);
