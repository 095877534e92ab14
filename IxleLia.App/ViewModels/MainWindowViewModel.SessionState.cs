/*
 * Holds the main window's bindable state for meeting setup, provider and model choice, input
 * files, recording, processing progress, validation, API errors and report browsing.
 * CommunityToolkit's generator turns each marked field into a public PascalCase property that
 * raises change notifications, so bindings must use those properties, not the fields. The class
 * must stay partial for that generated code to compile into it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The four option selections are assigned in the constructor, so they are non-null once it
    /// returns.
    /// </summary>
    [ObservableProperty]
    private SelectableOption selectedMeetingMode;

    [ObservableProperty]
    private SelectableOption selectedProvider;

    [ObservableProperty]
    private SelectableOption selectedReportLanguage;

    [ObservableProperty]
    private SelectableOption selectedTranscriptionAccuracy;

    /// <summary>
    /// Without an initializer this stays null until assigned, as does the model selection below.
    /// </summary>
    [ObservableProperty]
    private IxleLia.App.Localization.LanguageOption selectedLanguage;

    [ObservableProperty]
    private ModelOption selectedModel;

    /// <summary>
    /// Starts at 0, the first tab.
    /// </summary>
    [ObservableProperty]
    private int reportsTabIndex;

    /// <summary>
    /// Defaults to false.
    /// </summary>
    [ObservableProperty]
    private bool isApiKeyRevealed;

    [ObservableProperty]
    private string outputDirectory;

    [ObservableProperty]
    private string statusMessage;

    [ObservableProperty]
    private string generatedReportPath;

    [ObservableProperty]
    private string captureTitle;

    [ObservableProperty]
    private string captureDetail;

    [ObservableProperty]
    private string captureRecommendedAction;

    [ObservableProperty]
    private string captureReadinessLabel;

    [ObservableProperty]
    private bool captureIsReady;

    [ObservableProperty]
    private string recordingStatusText;

    [ObservableProperty]
    private string elapsedText;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isRecording;

    [ObservableProperty]
    private string validationMessage;

    [ObservableProperty]
    private string lastAudioFilePath;

    /// <summary>
    /// Defaults to false; the title and message strings start empty.
    /// </summary>
    [ObservableProperty]
    private bool hasApiError;

    /// <summary>
    /// Starts at 0.
    /// </summary>
    [ObservableProperty]
    private int processingStep;
}
