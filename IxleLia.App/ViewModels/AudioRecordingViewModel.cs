/*
 * Represents one audio recording with preformatted display labels, its file location and an
 * optional linked report path. Detail selection recolours the row through derived colours, and a
 * separate playing flag raises its own change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxleLia.App.ViewModels;

public sealed partial class AudioRecordingViewModel : ObservableObject
{
    /// <summary>
    /// reportFilePath defaults to null, which marks a recording that has no report.
    /// </summary>
    public AudioRecordingViewModel(string title, string timestampText, string sizeLabel, string durationLabel, string fileName, string filePath, string? reportFilePath = null)
    {
        Title = title;
        TimestampText = timestampText;
        SizeLabel = sizeLabel;
        DurationLabel = durationLabel;
        FileName = fileName;
        FilePath = filePath;
        ReportFilePath = reportFilePath;
    }

    public string Title { get; }
    public string TimestampText { get; }
    public string SizeLabel { get; }
    public string DurationLabel { get; }
    public string FileName { get; }
    public string FilePath { get; }
    public string? ReportFilePath { get; }

    /// <summary>
    /// HasReport and HasNoReport are always opposites, and both null and empty count as no report.
    /// Neither is announced again, because ReportFilePath is fixed at construction.
    /// </summary>
    public bool HasReport => !string.IsNullOrEmpty(ReportFilePath);
    public bool HasNoReport => string.IsNullOrEmpty(ReportFilePath);

    [ObservableProperty]
    private bool isDetailSelected;

    public string RowBackground => IsDetailSelected ? "#232a34" : "Transparent";
    public string RowBorder => IsDetailSelected ? "#2e8bd0" : "Transparent";

    /// <summary>
    /// Without these notifications a bound row would keep its old highlight colours.
    /// </summary>
    partial void OnIsDetailSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(RowBackground));
        OnPropertyChanged(nameof(RowBorder));
    }

    /// <summary>
    /// Only the change notification is generated, and nothing in this class reacts to it.
    /// </summary>
    [ObservableProperty]
    private bool isActivelyPlaying;
}
