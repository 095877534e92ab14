/*
 * Tracks one keyed report stage whose State string moves among pending, running and done. Each
 * change to State refreshes the matching true/false flags.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxleLia.App.ViewModels;

public sealed partial class ReportStageViewModel : ObservableObject
{
    public ReportStageViewModel(string key, string label)
    {
        Key = key;
        Label = label;
    }

    public string Key { get; }

    [ObservableProperty]
    [NotNull]
    private string? label;

    [ObservableProperty]
    [NotNull]
    private string? state = "pending";

    /// <summary>
    /// The comparisons are exact, so any other State value makes all three flags false.
    /// </summary>
    public bool IsPending => State == "pending";
    public bool IsRunning => State == "running";
    public bool IsDone => State == "done";

    partial void OnStateChanged(string value)
    {
        // The flags are derived from State, so they must be announced again for bindings to
        // update.
        OnPropertyChanged(nameof(IsPending));
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsDone));
    }
}
