namespace IxleLia.Domain.Transcript;

/// <summary>
/// A single transcribed segment with its start time, end time, and text content.
/// </summary>
public sealed record TimedSegment(TimeSpan Start, TimeSpan End, string Text);
