/*
 * Holds one choice with a fixed label, subtitle, value and optional icon, plus colour strings that
 * switch between a selected and an unselected palette. Setting IsSelected raises a change
 * notification for every derived colour so bound views repaint.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxleLia.App.ViewModels;

public sealed partial class SelectableOption : ObservableObject
{
    public SelectableOption(string label, string subtitle, object value, string icon = "")
    {
        Label = label;
        Subtitle = subtitle;
        Value = value;
        Icon = icon;
    }

    public string Label { get; }
    public string Subtitle { get; }
    public object Value { get; }
    public string Icon { get; }
    /// <summary>
    /// A null or empty icon counts as no icon, and the constructor's default is empty.
    /// </summary>
    public bool HasIcon => !string.IsNullOrEmpty(Icon);

    public string BackgroundBrush => IsSelected ? "#2576b5" : "Transparent";
    public string BorderBrush => IsSelected ? "#2e8bd0" : "Transparent";
    public string ForegroundBrush => IsSelected ? "#ffffff" : "#6f7a8a";
    public string SubtitleBrush => IsSelected ? "#7cbef0" : "#6f7a8a";
    public string IconBackground => IsSelected ? "#232a34" : "#1c222b";
    public string DividerBrush => IsSelected ? "#323b48" : "#232a34";

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// The colour properties are computed and have no setters, so bindings would keep the old
    /// colours without these notifications. Any new selection-dependent colour needs a line here.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(BackgroundBrush));
        OnPropertyChanged(nameof(BorderBrush));
        OnPropertyChanged(nameof(ForegroundBrush));
        OnPropertyChanged(nameof(SubtitleBrush));
        OnPropertyChanged(nameof(IconBackground));
        OnPropertyChanged(nameof(DividerBrush));
    }
}
