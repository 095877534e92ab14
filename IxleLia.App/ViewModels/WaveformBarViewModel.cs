/*
 * Observable height and fill for one waveform bar, so a bar can be updated in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxleLia.App.ViewModels;

/// <summary>Observable waveform bar so shell can update the ListBox without resetting playback selection.</summary>
public sealed partial class WaveformBarViewModel : ObservableObject
{
    [ObservableProperty]
    private double height;

    [ObservableProperty]
    private string fill;

    public WaveformBarViewModel(double height, string fill)
    {
        // Assigning the backing fields skips change notifications during construction.
        this.height = height;
        this.fill = fill;
    }
}
