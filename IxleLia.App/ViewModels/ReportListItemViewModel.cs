/*
 * Holds one saved report's fixed title, topic, timestamp text and file location, plus a
 * detail-selection flag that drives the row's highlight colours.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxleLia.App.ViewModels;

public sealed partial class ReportListItemViewModel : ObservableObject
{
    public ReportListItemViewModel(string title, string topic, string timestampText, string fileName, string filePath)
    {
        Title = title;
        Topic = topic;
        TimestampText = timestampText;
        FileName = fileName;
        FilePath = filePath;
    }

    public string Title { get; }
    public string Topic { get; }
    public string TimestampText { get; }
    public string FileName { get; }
    public string FilePath { get; }

    [ObservableProperty]
    private bool isDetailSelected;

    /// <summary>
    /// A selected row gets a dark fill and a blue border. An unselected row is fully transparent.
    /// </summary>
    public string RowBackground => IsDetailSelected ? "#232a34" : "Transparent";
    public string RowBorder => IsDetailSelected ? "#2e8bd0" : "Transparent";

    /// <summary>
    /// RowBackground and RowBorder are computed, so they must be announced again here or the row
    /// keeps its old highlight.
    /// </summary>
    partial void OnIsDetailSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(RowBackground));
        OnPropertyChanged(nameof(RowBorder));
    }
}
