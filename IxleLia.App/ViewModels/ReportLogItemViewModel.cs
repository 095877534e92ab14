/*
 * Immutable report log row that adds derived labels and flags for binding.
 */
namespace IxleLia.App.ViewModels;

public sealed record ReportLogItemViewModel(
    string Id,
    string Topic,
    string TimestampText,
    string Provider,
    string Model,
    string TokensLabel,
    double CostUsd,
    string ReportFilePath,
    string AudioFilePath,
    string Status)
{
    /// <summary>
    /// A cost of 0.01234 shows as $0.0123, and a zero or negative cost shows a dash.
    /// </summary>
    public string CostLabel => CostUsd > 0 ? $"${CostUsd:F4}" : "-";
    public bool HasAudio => !string.IsNullOrEmpty(AudioFilePath);
    public bool HasReport => !string.IsNullOrEmpty(ReportFilePath);
}
