/*
 * Holds the main screen's bindable state as private fields that the CommunityToolkit.Mvvm source
 * generator turns into public properties. Each generated property is named in PascalCase from its
 * field, so processingStepCount becomes ProcessingStepCount, and it raises change notification so
 * bound views refresh. The class is partial so the generated members can join it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using IxleLia.App.Services;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The generated setter compares the old and new values and raises PropertyChanged only when
    /// they differ, so assigning the same count twice sends no notification.
    /// </summary>
    [ObservableProperty]
    private int processingStepCount;

    [ObservableProperty]
    private bool cloudTranscriptionEnabled;

    [ObservableProperty]
    private bool hasUpdate;

    [ObservableProperty]
    private bool isUpdatingInPlace;

    /// <summary>
    /// No range is enforced on this fraction here; whatever double is assigned is published as is.
    /// </summary>
    [ObservableProperty]
    private double updateProgressFraction;

    [ObservableProperty]
    private bool hasErrorBanner;

    [ObservableProperty]
    private bool isPlayingAudio;

    [ObservableProperty]
    private double audioPlaybackProgress;

    [ObservableProperty]
    private bool hasSelectedReport;

    [ObservableProperty]
    private bool isGeneratingReport;

    [ObservableProperty]
    private bool isRenamingReport;

    /// <summary>
    /// This flag and the app name (MeetingDetectedApp) are separate properties, so a view is notified of each
    /// change on its own.
    /// </summary>
    [ObservableProperty]
    private bool showMeetingDetectedBanner;
}
