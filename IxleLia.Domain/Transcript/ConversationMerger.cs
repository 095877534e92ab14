using System.Text;

namespace IxleLia.Domain.Transcript;

public static class ConversationMerger
{
    public const string MeLabel = "Me";
    public const string ThemLabel = "Them";

    /// <summary>
    /// Microphone leakage slack, in seconds: a speaker that physically sits in the meeting room produces the same
    /// sound twice - once captured by the loopback ('Them') and once by the microphone ('Me'), with the
    /// microphone copy slightly delayed. Segments overlapping within this window are
    /// candidates for echo / cross-talk suppression.
    /// </summary>
    private const double EchoOverlapSlack = 3;

    /// <summary>
    /// Fraction of the microphone segment's words that must also appear in the overlapping
    /// system segment for the 'Me' line to be treated as an echo and dropped. Exact comparison would be
    /// defeated by ASR boundary noise ('a' missing, 'and' dropped) - a majority overlap is reliable.
    /// </summary>
    private const double EchoSimilarityThreshold = 0.65;

    /// <summary>
    /// Merges the two per-source transcripts into one labelled conversation in 'Them / Me' style.
    /// Chunks are interleaved chronologically by their start time, with a paragraph break per speaker turn.
    /// </summary>
    public static string Merge(
        IReadOnlyList<TimedSegment> systemSegments,
        IReadOnlyList<TimedSegment> micSegments)
    {
        var lines = new List<(TimeSpan Start, string Speaker, string Text)>();

        // System chunks begin where their dialogue turn begins.
        foreach (var segment in systemSegments)
        {
            // Whitespace-only segments are skipped so they never open an empty speaker turn.
            if (string.IsNullOrWhiteSpace(segment.Text)) continue;
            lines.Add((segment.Start, ThemLabel, segment.Text.Trim()));
        }

        // Microphone chunks are skipped when they are an echo of a simultaneous system segment -
        // otherwise the same remote words appear under both 'Me' and 'Them'.
        foreach (var segment in micSegments)
        {
            if (string.IsNullOrWhiteSpace(segment.Text)) continue;
            if (IsEcho(segment, systemSegments)) continue;
            lines.Add((segment.Start, MeLabel, segment.Text.Trim()));
        }

        // List.Sort is not stable, so system and mic lines with equal start times may come out in
        // either order.
        lines.Sort((a, b) => a.Start.CompareTo(b.Start));

        var builder = new StringBuilder();
        string? currentSpeaker = null;

        foreach (var (_, speaker, text) in lines)
        {
            // Consecutive lines from the same speaker join one paragraph; a speaker change starts
            // a new one after a blank line.
            if (speaker != currentSpeaker)
            {
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                    builder.AppendLine();
                }

                builder.Append(speaker).Append(": ").Append(text);
                currentSpeaker = speaker;
            }
            else
            {
                builder.Append(' ').Append(text);
            }
        }

        return builder.ToString().Trim();
    }

    private static bool IsEcho(TimedSegment micSegment, IReadOnlyList<TimedSegment> systemSegments)
    {
        var micWords = Tokenize(micSegment.Text);
        // A mic line with no usable words is never treated as an echo and is kept.
        if (micWords.Count == 0) return false;

        foreach (var systemSegment in systemSegments)
        {
            if (!OverlapsInTime(micSegment, systemSegment)) continue;

            var systemWords = Tokenize(systemSegment.Text);
            if (systemWords.Count == 0) continue;

            // Counts mic words by membership, so a word repeated in the mic line counts every
            // time; e.g. 4 of 5 mic words found gives 0.8, at or above 0.65, so the line is
            // dropped.
            var overlap = micWords.Count(systemWords.Contains);
            // Dividing by the mic side lets a short mic fragment fully contained in a long
            // system segment score 1.0, while a long mic line that merely shares a few words
            // with a short system segment scores low and is kept.
            var similarity = overlap / (double)micWords.Count;
            if (similarity >= EchoSimilarityThreshold) return true;
        }

        return false;
    }

    private static bool OverlapsInTime(TimedSegment a, TimedSegment b)
    {
        var slack = TimeSpan.FromSeconds(EchoOverlapSlack);
        // Intervals are widened by the slack on both sides, so segments up to 3 seconds apart
        // still count as overlapping.
        return a.Start <= b.End + slack && b.Start <= a.End + slack;
    }

    private static List<string> Tokenize(string text) =>
        text.ToLowerInvariant()
            .Split(new[] { ' ', '\t', '\n', '\r', '.', ',', '!', '?', ';', ':', '"', '\'', '(', ')' },
                   StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 1)
            .ToList();
}
