/*
 * Holds the main screen's bindable state as private fields that the CommunityToolkit.Mvvm source
 * generator turns into public properties. Each generated property is named in PascalCase from its
 * field, so processingStepCount becomes ProcessingStepCount, and it raises change notification so
 * bound views refresh. The class is partial so the generated members can join it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using IxleLia.Application.Abstractions;
using IxleLia.Application.Services;
using IxleLia.Domain.Models;
using IxleLia.Infrastructure.Configuration;
using IxleLia.App.Services;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using IxleLia.Infrastructure.Logging;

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
    private string processingStepLabel;

    [ObservableProperty]
    private bool cloudTranscriptionEnabled;

    [ObservableProperty]
    private bool hasUpdate;

    [ObservableProperty]
    private string updateVersion;

    [ObservableProperty]
    private string updateUrl;

    [ObservableProperty]
    private string updateNotes;

    [ObservableProperty]
    private bool isUpdatingInPlace;

    /// <summary>
    /// No range is enforced on this fraction here; whatever double is assigned is published as is.
    /// </summary>
    [ObservableProperty]
    private double updateProgressFraction;

    [ObservableProperty]
    private string updateProgressLabel;

    [ObservableProperty]
    private bool hasErrorBanner;

    [ObservableProperty]
    private string errorBannerMessage;

    [ObservableProperty]
    private bool isPlayingAudio;

    [ObservableProperty]
    private string selectedAudioFilePath;

    [ObservableProperty]
    private double playbackRate;

    [ObservableProperty]
    private double audioPlaybackProgress;

    [ObservableProperty]
    private string audioElapsedText;

    [ObservableProperty]
    private string audioTotalText;

    [ObservableProperty]
    private bool hasSelectedReport;

    [ObservableProperty]
    private string selectedReportTitle;

    [ObservableProperty]
    private string selectedReportDate;

    [ObservableProperty]
    private string selectedReportFileName;

    [ObservableProperty]
    private string selectedReportProvider;

    [ObservableProperty]
    private string selectedReportSummary;

    [ObservableProperty]
    private string selectedReportFilePath;

    [ObservableProperty]
    private bool isGeneratingReport;

    [ObservableProperty]
    private string generationStageText;

    [ObservableProperty]
    private bool isRenamingReport;

    [ObservableProperty]
    private string renameReportInput;

    [ObservableProperty]
    private string updateCheckResult;

    /// <summary>
    /// This flag and the app name below are separate properties, so a view is notified of each
    /// change on its own.
    /// </summary>
    [ObservableProperty]
    private bool showMeetingDetectedBanner;

    [ObservableProperty]
    private string meetingDetectedApp;

    [ObservableProperty]
    private bool meetingDetectionEnabled;

    /// <summary>
    /// The path and the file name are independent properties; nothing here keeps them in step.
    /// </summary>
    [ObservableProperty]
    private string pendingDeletePath;

    [ObservableProperty]
    private string pendingDeleteFileName;
}
