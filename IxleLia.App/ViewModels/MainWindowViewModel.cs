/*
 * Holds the main window's state and the derived values its bindings read. The constructor wires
 * the injected services, fills the option lists, assigns default selections straight to the
 * backing fields and subscribes to transcription, culture and meeting-detection events, posting
 * their updates to the UI thread. It then syncs the option selection flags, prepares the output
 * folder and loads the report list. Model choice works in two parts: ModelOptions is rebuilt per
 * provider, and a remembered per-provider model id is restored as a catalog entry or as a custom
 * id. Report search matches titles first and then cached file contents, using the trimmed search
 * text without regard to case.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxleLia.Application.Contracts;
using IxleLia.Application.Pipelines;
using IxleLia.App.Localization;
using IxleLia.Domain.Meetings;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private const string DownloadPageUrl = IxleLia.Infrastructure.ProductEndpoints.DownloadPage;
    private const string PurchaseUrl = IxleLia.Infrastructure.ProductEndpoints.PurchasePage;

    /// <summary>Chat question behind the "draft follow-up email" action.</summary>
    private const string FollowUpEmailPrompt =
        "Draft a short follow-up email to the meeting participants. Thank them, sum up the decisions, " +
        "list the action items with their owners and due dates where the transcript names them, and " +
        "close with the next steps. Reply with the email text only.";

    /// <summary>Chat question behind the "identify speakers" action.</summary>
    private const string IdentifySpeakersPrompt =
        "Identify the speakers in this transcript. For each one give a name or role if the transcript " +
        "reveals it (otherwise Speaker 1, Speaker 2, ...) and a short note on what they said.";

    private readonly ISettingsStore _settingsStore;
    private readonly ISecretVault _secretVault;
    private readonly ILiveCaptureCapabilityService _liveCaptureCapabilityService;
    private readonly MeetingSummaryPipeline _meetingSummaryPipeline;
    private readonly IAudioRecordingService _audioRecordingService;
    private readonly IConfigurableTranscriptionService _transcriptionService;
    private readonly IReportLogStore _reportLogStore;
    private readonly IUpdateChecker _updateChecker;
    private readonly ILicenseService _licenseService;
    private readonly ITemplateStore _templateStore;
    private readonly IReportFormatExporter _reportFormatExporter;
    private readonly ITranscriptChatService _transcriptChatService;
    private readonly ITelemetryService _telemetryService;
    private readonly IMeetingDetector? _meetingDetector;
    private readonly IUpdateInstaller? _updateInstaller;

    // Guards set around code-driven edits so their change handlers neither save nor echo.
    private bool _suppressModelEvents;
    private bool _suppressLanguagePersist;
    // Set while InitializeAsync restores the saved settings, so the change handlers it sets off
    // save nothing (a half-restored state, in overlapping writes) over the file being read.
    private bool _restoringSettings;
    // Set from the capture snapshot: Ready or PermissionRequired allow a start.
    private bool _captureStartAllowed;
    private UpdateArtifact? _updateArtifact;
    private IxleLia.Domain.Licensing.LicenseStatus? _lastLicenseStatus;
    private AudioRecordingViewModel? _pendingAudioForReport;

    // Waveform animation state, driven by the 33 ms timer.
    private DispatcherTimer? _waveformTimer;
    private double _currentAudioLevel;
    private double _displayLevel;
    private double _activity;
    private long _pulseFrame;

    // Playback state: the player process, its UI clock and the temporary slice used for seeks.
    private System.Diagnostics.Process? _audioPlayerProcess;
    private DispatcherTimer? _audioPlaybackTimer;
    private DateTime _audioPlaybackStartTime;
    private DateTime? _audioPausedAt;
    private double _audioElapsedAtStartSec;
    private double _audioTotalDurationSec;
    private string? _audioTempSlicePath;

    /// <summary>True while the player process is stopped by a pause signal.</summary>
    public bool IsPaused => _audioPausedAt is not null;

    private double[] _barHeights = Array.Empty<double>();

    /// <summary>The screen shown; the Is*Screen flags follow it.</summary>
    [ObservableProperty] private AppScreen currentScreen;

    /// <summary>
    /// BuildMeetingModes fills this in the constructor, and the first entry is the default meeting
    /// mode.
    /// </summary>
    public IReadOnlyList<SelectableOption> MeetingModes { get; private set; }

    /// <summary>
    /// The list is fixed, and the first entry is the provider selected at startup.
    /// </summary>
    public IReadOnlyList<SelectableOption> Providers { get; }

    public IReadOnlyList<SelectableOption> ReportLanguages { get; private set; }

    public IReadOnlyList<SelectableOption> TranscriptionAccuracies { get; private set; }

    public IReadOnlyList<LanguageOption> Languages { get; }
    /// <summary>
    /// There is one toggle per localization language, and each one reports changes through
    /// OnLanguageTogglesChanged.
    /// </summary>
    public IReadOnlyList<LanguageToggleViewModel> LanguageToggles { get; }
    public ObservableCollection<LanguageOption> AvailableLanguages { get; }

    /// <summary>
    /// PopulateModelsForProvider rebuilds this list: the catalog models for the current provider
    /// come first, then one custom entry with an empty id that is always last.
    /// </summary>
    public ObservableCollection<ModelOption> ModelOptions { get; } = [];

    /// <summary>
    /// Used only while the custom entry is selected; EffectiveModelId trims it before use, so
    /// whitespace alone yields an empty id.
    /// </summary>
    [ObservableProperty] private string customModelId = string.Empty;

    // Last non-custom model the user picked per provider, so switching providers doesn't
    // lose their choice (persisted as a simple "Provider=model;Provider=model" string).
    private readonly Dictionary<AiProviderKind, string> _preferredModels = new();

    public ObservableCollection<ReportListItemViewModel> Reports { get; }

    public ObservableCollection<AudioRecordingViewModel> AudioRecordings { get; }

    public ObservableCollection<ReportLogItemViewModel> ReportLog { get; }

    public ObservableCollection<WaveformBarViewModel> WaveformBars { get; }

    /// <summary>
    /// An empty or whitespace-only value matches everything; otherwise the trimmed text is compared
    /// without regard to case.
    /// </summary>
    [ObservableProperty] private string reportSearch = string.Empty;

    // Search covers file contents too (transcripts, notes, report content), not just
    // titles. Files larger than 2 MB are skipped. Keyed on path + last-write time so
    // edits invalidate the cache on their own.
    private readonly Dictionary<string, (DateTime WrittenUtc, string Content)> _searchContentCache = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty] private string topic = string.Empty;
    [ObservableProperty] private string miniPrompt = string.Empty;
    [ObservableProperty] private string meetingNotes = string.Empty;
    [ObservableProperty] private string apiKey = string.Empty;
    [ObservableProperty] private string transcriptFilePath = string.Empty;
    [ObservableProperty] private string transcriptText = string.Empty;
    [ObservableProperty] private string apiErrorTitle = string.Empty;
    [ObservableProperty] private string apiErrorMessage = string.Empty;

    [ObservableProperty] private string processingStepLabel = string.Empty;

    [ObservableProperty] private string updateVersion = string.Empty;
    [ObservableProperty] private string updateUrl = string.Empty;
    [ObservableProperty] private string updateNotes = string.Empty;
    [ObservableProperty] private string updateProgressLabel = string.Empty;

    [ObservableProperty] private string errorBannerMessage = string.Empty;
    [ObservableProperty] private string selectedAudioFilePath = string.Empty;
    [ObservableProperty] private double playbackRate = 1.0;
    private double _effectiveRate = 1.0;
    [ObservableProperty] private string audioElapsedText = "0:00";
    [ObservableProperty] private string audioTotalText = "0:00";

    [ObservableProperty] private string selectedReportTitle = string.Empty;
    [ObservableProperty] private string selectedReportDate = string.Empty;
    [ObservableProperty] private string selectedReportFileName = string.Empty;
    [ObservableProperty] private string selectedReportProvider = string.Empty;
    [ObservableProperty] private string selectedReportSummary = string.Empty;
    [ObservableProperty] private string selectedReportFilePath = string.Empty;

    [ObservableProperty] private string generationStageText = string.Empty;

    public ObservableCollection<ReportStageViewModel> GenerationStages { get; } = [];

    [ObservableProperty] private string renameReportInput = string.Empty;

    public ObservableCollection<string> SelectedReportTopics { get; } = [];
    public ObservableCollection<string> SelectedReportDecisions { get; } = [];
    public ObservableCollection<string> SelectedReportActions { get; } = [];
    public ObservableCollection<string> SelectedReportRisks { get; } = [];
    public ObservableCollection<string> SelectedReportFollowUps { get; } = [];
    public ObservableCollection<string> SelectedReportConfidence { get; } = [];

    [ObservableProperty] private string updateCheckResult = string.Empty;

    [ObservableProperty] private string meetingDetectedApp = string.Empty;
    [ObservableProperty] private bool meetingDetectionEnabled = true;

    /// <summary>
    /// Starts at -1 because every computed milestone is zero or more, so the first progress event
    /// always produces a status update.
    /// </summary>
    private long _lastDownloadMilestone = -1;

    [ObservableProperty] private string pendingDeletePath = string.Empty;
    [ObservableProperty] private string pendingDeleteFileName = string.Empty;
    [ObservableProperty] private string pendingCostLogDeleteId = string.Empty;
    [ObservableProperty] private string pendingCostLogDeleteTopic = string.Empty;

    [ObservableProperty] private string loadingMessage = string.Empty;

    [ObservableProperty] private string openAiKeyInput = string.Empty;
    [ObservableProperty] private string claudeKeyInput = string.Empty;
    [ObservableProperty] private string geminiKeyInput = string.Empty;

    [ObservableProperty] private string licenseStatusText = string.Empty;
    [ObservableProperty] private string licenseHeadline = string.Empty;
    [ObservableProperty] private string licenseSubheadline = string.Empty;
    [ObservableProperty] private string licenseCustomerLabel = string.Empty;
    [ObservableProperty] private string trialCountdownText = string.Empty;
    [ObservableProperty] private string trialUsageDetail = string.Empty;
    [ObservableProperty] private string licenseKeyInput = string.Empty;
    [ObservableProperty] private string licenseError = string.Empty;

    public MainWindowViewModel(
        ISettingsStore settingsStore,
        ISecretVault secretVault,
        ILiveCaptureCapabilityService liveCaptureCapabilityService,
        MeetingSummaryPipeline meetingSummaryPipeline,
        IAudioRecordingService audioRecordingService,
        IConfigurableTranscriptionService transcriptionService,
        IReportLogStore reportLogStore,
        IUpdateChecker updateChecker,
        ILicenseService licenseService,
        ITemplateStore templateStore,
        IReportFormatExporter reportFormatExporter,
        ITranscriptChatService transcriptChatService,
        ITelemetryService telemetryService,
        IMeetingDetector? meetingDetector = null,
        IUpdateInstaller? updateInstaller = null)
    {
        // meetingDetector and updateInstaller may be null; with no detector, no detection event is
        // wired, and with no installer, CanUpdateInPlace stays false.
        _updateInstaller = updateInstaller;
        _settingsStore = settingsStore;
        _secretVault = secretVault;
        _liveCaptureCapabilityService = liveCaptureCapabilityService;
        _meetingSummaryPipeline = meetingSummaryPipeline;
        _audioRecordingService = audioRecordingService;
        _transcriptionService = transcriptionService;
        _reportLogStore = reportLogStore;
        _updateChecker = updateChecker;
        _licenseService = licenseService;
        _templateStore = templateStore;
        _reportFormatExporter = reportFormatExporter;
        _transcriptChatService = transcriptChatService;
        _telemetryService = telemetryService;
        _meetingDetector = meetingDetector;
        TelemetryEnabled = telemetryService.IsEnabled;
        Templates = new ObservableCollection<TemplateOptionViewModel>();
        ChatHistory = new ObservableCollection<ChatTurnViewModel>();

        MeetingModes = BuildMeetingModes();
        Providers =
        [
            new SelectableOption("OpenAI", "GPT-5.4 mini", AiProviderKind.OpenAI),
            new SelectableOption("Claude", "Anthropic Claude", AiProviderKind.Anthropic),
            new SelectableOption("Gemini", "Google Gemini", AiProviderKind.Google)
        ];
        ReportLanguages = BuildReportLanguages();
        TranscriptionAccuracies = BuildTranscriptionAccuracies();
        // Assigning the backing field rather than the generated property raises no change
        // notification and runs no change hook while construction is still under way.
        selectedTranscriptionAccuracy = TranscriptionAccuracies[0];
        Languages = LocalizationManager.Languages;
        // The toggle list is built straight from the available languages rather than
        // hardcoded. Every language starts enabled; English is locked on as the fallback.
        LanguageToggles = LocalizationManager.Languages.Select(l => new LanguageToggleViewModel(
            l,
            enabled: true,
            locked: l.Code == "en",
            onChanged: OnLanguageTogglesChanged)).ToList();
        AvailableLanguages = new ObservableCollection<LanguageOption>(Languages);
        // Uses the language matching the current UI culture code, or the first language when none
        // matches.
        selectedLanguage = Languages.FirstOrDefault(l => l.Code == LocalizationManager.Instance.CurrentLanguageCode) ?? Languages[0];
        LocalizationManager.Instance.CultureChanged += OnUiCultureChanged;
        Reports = new ObservableCollection<ReportListItemViewModel>();
        AudioRecordings = new ObservableCollection<AudioRecordingViewModel>();
        ReportLog = new ObservableCollection<ReportLogItemViewModel>();
        // Thirteen placeholder bars, all at height 4 and in one colour.
        WaveformBars = new ObservableCollection<WaveformBarViewModel>
        {
            new(4, "#232a34"), new(4, "#232a34"), new(4, "#232a34"), new(4, "#232a34"),
            new(4, "#232a34"), new(4, "#232a34"), new(4, "#232a34"), new(4, "#232a34"),
            new(4, "#232a34"), new(4, "#232a34"), new(4, "#232a34"), new(4, "#232a34"),
            new(4, "#232a34"),
        };

        // These selections are also written to backing fields, so no handlers run and the
        // selection flags are set explicitly further down.
        selectedMeetingMode = MeetingModes[0];
        selectedProvider = Providers[0];
        // Needs selectedProvider to be assigned first. No preferred model is recorded for any
        // provider at this point, so the choice comes from the catalog lookup with a null id or
        // from the provider default.
        PopulateModelsForProvider((AiProviderKind)selectedProvider.Value!);
        selectedReportLanguage = ReportLanguages[0];
        currentScreen = AppScreen.Home;
        outputDirectory = GetDefaultOutputDirectory();
        statusMessage = L("StatusSelectMeetingType");
        generatedReportPath = string.Empty;
        captureTitle = string.Empty;
        captureDetail = string.Empty;
        captureRecommendedAction = string.Empty;
        captureReadinessLabel = string.Empty;
        recordingStatusText = L("StatusReady");
        elapsedText = "00:00:00";
        validationMessage = string.Empty;
        lastAudioFilePath = string.Empty;

        // The event may fire off the UI thread, so the update is posted to the dispatcher. The
        // message passed in is ignored in favour of a localized status.
        _transcriptionService.CloudFallbackUsed += message => Dispatcher.UIThread.Post(() =>
        {
            StatusMessage = L("StatusCloudFallback");
        });

        _transcriptionService.ModelDownloadProgress += (downloaded, total) =>
        {
            // With a known total the milestone is a whole percentage: 52,428,800 of 104,857,600
            // bytes gives 50. With an unknown total it counts 5 MB steps: 12,582,912 bytes gives
            // 2, and the text then shows 12 MB.
            long milestone = total > 0
                ? (downloaded * 100L) / total
                : downloaded / (5L * 1024 * 1024);
            // Skips repeated milestones so the UI gets one post per percent or per 5 MB step, not
            // one per chunk. The check runs on the thread that raises the event.
            if (milestone == _lastDownloadMilestone) return;
            _lastDownloadMilestone = milestone;
            string text = total > 0
                ? string.Format(L("StatusModelDownloadPct"), milestone)
                : string.Format(L("StatusModelDownloadMb"), downloaded / (1024L * 1024));
            Dispatcher.UIThread.Post(() =>
            {
                GenerationStageText = text;
                LoadingMessage = text;
            });
        };

        if (_meetingDetector is not null)
        {
            _meetingDetector.MeetingDetected += app => Dispatcher.UIThread.Post(() => OnMeetingDetected(app));
        }

        // The defaults above bypassed the property setters, so the selected flags on the option
        // lists are synced by hand here.
        UpdateSelectionStates(MeetingModes, SelectedMeetingMode);
        UpdateSelectionStates(Providers, SelectedProvider);
        // The output directory is ensured before RefreshReports reads the report list.
        EnsureOutputDirectory();
        ApplyCaptureSnapshot();
        RefreshReports();
    }

    /// <summary>
    /// Clears the free-text id before the selection moves, so the provider's catalog default
    /// becomes the effective model.
    /// </summary>
    [RelayCommand]
    private void ClearCustomModel()
    {
        if (SelectedProvider is null) return;
        CustomModelId = string.Empty;
        SelectedModel = ModelCatalog.Default((AiProviderKind)SelectedProvider.Value!);
    }

    /// <summary>
    /// Rebuilds ModelOptions for a provider and restores its remembered model. A remembered id
    /// found in the catalog selects that entry. A non-blank id not in the catalog selects the
    /// custom entry and puts the id back in the text box; for example, "my-model" gives the custom
    /// entry with CustomModelId "my-model". With nothing remembered, the provider default is used.
    /// The suppression flag is set for the whole rebuild and is cleared in finally even if
    /// something throws.
    /// </summary>
    private void PopulateModelsForProvider(AiProviderKind provider)
    {
        _suppressModelEvents = true;
        try
        {
            ModelOptions.Clear();
            foreach (var option in ModelCatalog.For(provider))
            {
                ModelOptions.Add(option);
            }

            var customOption = new ModelOption(L("CustomModelOption"), string.Empty, IsCustom: true, Subtitle: L("CustomModelSubtitle"));
            ModelOptions.Add(customOption);

            var preferred = _preferredModels.TryGetValue(provider, out var idText) ? idText : null;
            var knownModel = ModelCatalog.FindById(provider, preferred);
            var isCustomChoice = knownModel is null && !string.IsNullOrWhiteSpace(preferred);

            SelectedModel = isCustomChoice ? customOption : knownModel ?? ModelCatalog.Default(provider);
            CustomModelId = isCustomChoice ? preferred! : string.Empty;
            // IsCustomModelSelected is computed and not generated, so its change is raised by hand
            // after SelectedModel changes.
            OnPropertyChanged(nameof(IsCustomModelSelected));
        }
        finally
        {
            _suppressModelEvents = false;
        }
    }

    /// <summary>
    /// Parses "Name=id" pairs separated by ';'. Given "OpenAI=a;Anthropic=b", both entries are kept.
    /// Pairs with '=' first or last, like "=x" or "Google=", are skipped, as are names
    /// Enum.TryParse rejects. A later pair for the same provider overwrites an earlier one, and
    /// everything after the first '=' is the id.
    /// </summary>
    private void ParsePreferredModels(string? encoded)
    {
        _preferredModels.Clear();
        if (string.IsNullOrWhiteSpace(encoded)) return;
        foreach (var pair in encoded.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            if (separator <= 0 || separator >= pair.Length - 1) continue;
            var providerName = pair.Substring(0, separator).Trim();
            var modelId = pair[(separator + 1)..].Trim();
            if (Enum.TryParse<AiProviderKind>(providerName, out var provider) && modelId.Length > 0)
            {
                _preferredModels[provider] = modelId;
            }
        }
    }

    /// <summary>
    /// Writes enum member names, which ParsePreferredModels reads back, so the string round-trips.
    /// </summary>
    private string SerializePreferredModels()
        => string.Join(';', _preferredModels.Select(kv => $"{kv.Key}={kv.Value}"));

    public bool IsCustomModelSelected => SelectedModel?.IsCustom == true;

    /// <summary>
    /// For the custom entry this gives the trimmed free text, which may be empty; otherwise the
    /// selected catalog id, or empty when nothing is selected.
    /// </summary>
    private string EffectiveModelId()
        => IsCustomModelSelected ? CustomModelId.Trim() : SelectedModel?.Id ?? string.Empty;

    /// <summary>
    /// The reports area uses tab indices 0 for reports, 1 for recordings and 2 for costs.
    /// </summary>
    public bool IsReportsTab => ReportsTabIndex == 0;

    public bool IsRecordingsTab => ReportsTabIndex == 1;

    public bool IsCostsTab => ReportsTabIndex == 2;

    /// <summary>
    /// With a non-blank search, null text never matches.
    /// </summary>
    private bool MatchesSearch(string? text)
    {
        if (string.IsNullOrWhiteSpace(ReportSearch))
            return true;
        return text?.Contains(ReportSearch.Trim(), StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Checks the title first, then each non-null file path in order, and stops at the first hit.
    /// Content files are read only when the title does not match.
    /// </summary>
    private bool MatchesSearchWithContent(string title, params string?[] contentFilePaths)
    {
        if (string.IsNullOrWhiteSpace(ReportSearch) || MatchesSearch(title))
            return true;
        foreach (var path in contentFilePaths)
        {
            if (path is not null && FileContainsSearch(path)) return true;
        }
        return false;
    }

    /// <summary>
    /// Files over 2 MB (2,097,152 bytes) and missing files count as no match and are never read.
    /// The cached text is reloaded only when the last-write time differs from the cached one. Any
    /// exception while reading also counts as no match.
    /// </summary>
    private bool FileContainsSearch(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length > 2L * 1024 * 1024) return false;
            var writtenUtc = fi.LastWriteTimeUtc;
            if (!_searchContentCache.TryGetValue(path, out var cached) || cached.WrittenUtc != writtenUtc)
            {
                cached = (writtenUtc, File.ReadAllText(path));
                _searchContentCache[path] = cached;
            }
            return cached.Content.Contains(ReportSearch.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public bool AudioStaysLocal => !CloudTranscriptionEnabled;

    /// <summary>
    /// Both a pending update artifact and an installer that reports support are needed.
    /// </summary>
    public bool CanUpdateInPlace => _updateArtifact is not null && _updateInstaller?.IsSupported == true;

    /// <summary>
    /// Playback speed control is offered only on macOS.
    /// </summary>
    public bool IsSpeedSupported => OperatingSystem.IsMacOS();

    /// <summary>
    /// Only 1.0 and 1.5 get their own labels; every other rate shows "2×".
    /// </summary>
    public string PlaybackRateText => PlaybackRate == 1.0 ? "1×" : PlaybackRate == 1.5 ? "1.5×" : "2×";

    // Page segmented navigation
    public bool IsHomeScreen => CurrentScreen == AppScreen.Home;

    public bool IsSessionScreen => CurrentScreen == AppScreen.Session;

    public bool IsReportsScreen => CurrentScreen == AppScreen.Reports;

    public bool IsSettingsScreen => CurrentScreen == AppScreen.Settings;

    /// <summary>
    /// The new-meeting view covers both the home and the session screens.
    /// </summary>
    public bool IsNewMeetingScreen => CurrentScreen is AppScreen.Home or AppScreen.Session;

    /// <summary>
    /// Checks the disk on every evaluation, so a deleted file turns this false the next time it is
    /// read.
    /// </summary>
    public bool HasSelectedAudio => !string.IsNullOrEmpty(SelectedAudioFilePath) && File.Exists(SelectedAudioFilePath);

    public string SelectedAudioFileName => string.IsNullOrEmpty(SelectedAudioFilePath) ? string.Empty : Path.GetFileName(SelectedAudioFilePath);

    /// <summary>
    /// While playing this shows, for example, "0:12 / 3:40". When stopped it shows the total once
    /// known, and otherwise the localized ready text.
    /// </summary>
    public string AudioPlayerStatusText => IsPlayingAudio
        ? $"{AudioElapsedText} / {AudioTotalText}"
        : (AudioTotalText != "0:00" ? AudioTotalText : L("StatusReady"));

    public bool HasReports => Reports.Count > 0;

    public bool HasNoReports => !HasReports;

    public bool HasAudioRecordings => AudioRecordings.Count > 0;

    public bool HasNoAudioRecordings => !HasAudioRecordings;

    public bool HasAnything => HasReports || HasAudioRecordings;

    public bool HasSelectedTopics => SelectedReportTopics.Count > 0;
    public bool HasSelectedDecisions => SelectedReportDecisions.Count > 0;
    public bool HasSelectedActions => SelectedReportActions.Count > 0;
    public bool HasSelectedRisks => SelectedReportRisks.Count > 0;
    public bool HasSelectedFollowUps => SelectedReportFollowUps.Count > 0;

    /// <summary>
    /// The capture check must allow starting, and no recording or processing may be running.
    /// </summary>
    public bool CanStartRecording => _captureStartAllowed && !IsBusy && !IsRecording;

    public bool CanNavigate => !IsRecording && !IsBusy;

    public bool CanEditForm => !IsRecording && !IsBusy;

    public bool HasValidation => !string.IsNullOrEmpty(ValidationMessage);

    public bool IsActive => IsRecording || IsBusy;

    /// <summary>
    /// Every mode other than OnlineMeeting is treated as a physical meeting in these three labels.
    /// </summary>
    public string SessionTitle => SelectedMeetingMode.Value is MeetingMode.OnlineMeeting
        ? "Online Meeting"
        : "Physical Meeting";

    public string SessionSubtitle => SelectedMeetingMode.Value is MeetingMode.OnlineMeeting
        ? "Captures system audio output from your computer."
        : "Records room audio from default microphone.";

    public string CaptureSourceLabel => SelectedMeetingMode.Value is MeetingMode.OnlineMeeting
        ? "System Audio"
        : "Microphone";

    /// <summary>
    /// Counts the listed reports. A recording's report is listed among them too, so it is not
    /// counted a second time.
    /// </summary>
    public int TotalReportCount => Reports.Count;

    public string HomeReportsText => HasAnything
        ? $"{TotalReportCount} report(s), {AudioRecordings.Count} recording(s) available."
        : "Recordings are saved to the Documents folder.";

    public string ReportsSummary => $"{TotalReportCount} reports · {AudioRecordings.Count} recordings";

    public bool HasReportLog => ReportLog.Count > 0;

    /// <summary>
    /// Sums the logged costs. A total of zero or less, including an empty log, gives an empty
    /// string. Otherwise it uses four decimals in the current culture, so 0.01234 plus 0.005 shows
    /// as $0.0173.
    /// </summary>
    public string TotalCostText
    {
        get
        {
            double sum = 0;
            foreach (var entry in ReportLog)
                sum += entry.CostUsd;
            return sum > 0 ? $"${sum:F4}" : string.Empty;
        }
    }

    // Live-progress indicator (recording pulse / processing bar)
    public string CenterTitle => IsBusy ? "PROCESSING" : IsRecording ? "RECORDING" : "READY";

    /// <summary>
    /// While busy, this shows step counts if any are known and otherwise the recording status.
    /// While recording it shows the elapsed time, and when idle the capture source.
    /// </summary>
    public string CenterSubtitle => IsBusy && ProcessingStepCount > 0
        ? $"Step {ProcessingStep}/{ProcessingStepCount}"
        : IsBusy ? RecordingStatusText : IsRecording ? ElapsedText : CaptureSourceLabel;

    public bool HasProcessingSteps => IsBusy && ProcessingStepCount > 0;

    /// <summary>
    /// Returns 0 when there are no steps; otherwise it is the fraction done, so step 2 of 5 gives
    /// 0.4.
    /// </summary>
    public double ProcessingProgress => ProcessingStepCount <= 0 ? 0 : (double)ProcessingStep / ProcessingStepCount;

}
