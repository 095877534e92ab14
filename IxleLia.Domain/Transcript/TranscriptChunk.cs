namespace IxleLia.Domain.Transcript;

/// <summary>
/// A contiguous text chunk derived from the normalized transcript.
/// </summary>
public sealed record TranscriptChunk(int Index, int TotalChunks, string Content);
