/*
 * Drives the main window: startup restores saved settings, the stored API key and report lists,
 * then starts a background update check, a background license refresh and, if enabled, meeting
 * detection. Update commands either open the release page in the browser or install in place,
 * report progress on the UI thread and shut the app down for relaunch. Recording support picks
 * conversation or single-file transcription, and a 33 ms timer smooths audio levels into the
 * waveform. Culture and language-toggle changes rebuild the localized pickers and keep each
 * selection by its value. Delete and rename commands go through a staged confirm step that holds
 * the pending path or id until it is confirmed or cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.ApplicationLifetimes;
using IxleLia.App.Localization;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    public async Task InitializeAsync()
    {
        // The license check runs first and the templates load before settings are applied, so the
        // settings that follow are restored on top of them.
        await EnforceLicenseAsync();
        await LoadTemplatesAsync();

        var settings = await _settingsStore.LoadAsync(CancellationToken.None);
        if (settings is not null)
        {
            _restoringSettings = true;
            ParsePreferredModels(settings.PreferredModels);
            ApplyEnabledLanguages(settings.EnabledLanguages);

            if (!string.IsNullOrWhiteSpace(settings.UiLanguage))
            {
                LocalizationManager.Instance.SetCulture(settings.UiLanguage);
                // The selection is looked up by the culture code the manager actually settled on,
                // not the saved string; if no language matches, the current selection is kept.
                SelectedLanguage = Languages.FirstOrDefault(l => l.Code == LocalizationManager.Instance.CurrentLanguageCode) ?? SelectedLanguage;
            }

            SelectedMeetingMode    = FindOption(MeetingModes,             settings.LastMeetingMode);
            SelectedProvider       = FindOption(Providers,                settings.LastProvider);
            // A null saved report language is mapped to the empty value, which is the value of the
            // Auto entry built in BuildReportLanguages.
            SelectedReportLanguage = FindOption(ReportLanguages,          settings.ReportLanguage ?? "");
            SelectedTranscriptionAccuracy = FindOption(TranscriptionAccuracies,
                string.IsNullOrWhiteSpace(settings.TranscriptionAccuracy) ? "Fast" : settings.TranscriptionAccuracy);
            MeetingDetectionEnabled = settings.MeetingDetectionEnabled;
            CloudTranscriptionEnabled = settings.CloudTranscriptionEnabled;
            // The model list is filled only after the provider has been restored, so it matches
            // the saved provider.
            PopulateModelsForProvider((AiProviderKind)SelectedProvider.Value);
            _restoringSettings = false;
        }

        Topic                 = string.Empty;
        MiniPrompt            = string.Empty;
        TranscriptFilePath    = string.Empty;
        OutputDirectory = GetDefaultOutputDirectory();
        EnsureOutputDirectory();

        // The secret name comes from the provider restored above, so the key shown belongs to that
        // provider.
        var secretName = BuildSecretName((AiProviderKind)SelectedProvider.Value);
        var storedKey  = await _secretVault.GetSecretAsync(secretName, CancellationToken.None);
        ApiKey = storedKey ?? string.Empty;
        HasStoredKeyForSelectedProvider = !string.IsNullOrWhiteSpace(ApiKey);

        await RefreshStoredKeyFlagsAsync();
        RefreshReports();
        await RefreshReportLogAsync();
        // For example, three report files give "3 report(s) ready."; with none, the localized
        // prompt to pick a meeting type is shown instead.
        StatusMessage = HasReports
            ? $"{Reports.Count} report(s) ready."
            : L("StatusSelectMeetingType");

        // Fire-and-forget update check
        _ = CheckForUpdateAsync();
        // Neither background task is awaited, so InitializeAsync returns before the update and
        // license checks finish.
        _ = RefreshLicenseInBackgroundAsync();
        if (MeetingDetectionEnabled)
        {
            _meetingDetector?.Start();
        }
    }

    /// <summary>
    /// Any failure, including a network error, is caught and returned, so the background check
    /// stays silent while the manual check can report it. HasUpdate is only ever set to true here.
    /// </summary>
    private async Task<Exception?> CheckForUpdateAsync()
    {
        try
        {
            UpdateInfo? update = await _updateChecker.CheckForUpdateAsync(CancellationToken.None);
            if (update is not null)
            {
                // The fields are set through the UI dispatcher because the awaited check may
                // resume off the UI thread.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateVersion = update.LatestVersion;
                    UpdateUrl = update.ReleaseUrl;
                    _updateArtifact = update.Artifact;
                    // CanUpdateInPlace is computed, so it is re-raised by hand once the artifact
                    // field has changed.
                    OnPropertyChanged(nameof(CanUpdateInPlace));
                    UpdateNotes = string.IsNullOrWhiteSpace(update.ReleaseNotes) ? "Release notes are available on GitHub." : update.ReleaseNotes;
                    HasUpdate = true;
                });
            }
        }
        catch (Exception ex) { return ex; }
        return null;
    }

    [RelayCommand] private void ToggleApiKeyVisibility() => IsApiKeyRevealed = !IsApiKeyRevealed;

    [RelayCommand] private void DismissUpdate() => HasUpdate = false;

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        UpdateCheckResult = L("CheckingForUpdates");
        StatusMessage = L("CheckingForUpdates");
        var error = await CheckForUpdateAsync();
        // ToString(3) gives major.minor.build, for example "1.4.2"; "?" is shown when the entry
        // assembly or its version is unavailable.
        var current = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";
        // HasUpdate is read after the awaited check has finished, so the result line shows this
        // check's outcome.
        if (HasUpdate)
        {
            UpdateCheckResult = string.Format(L("UpdateFoundShort"), UpdateVersion);
        }
        else if (error is not null)
        {
            UpdateCheckResult = StatusMessage = "Could not check for updates: " + error.Message;
        }
        else
        {
            UpdateCheckResult = string.Format(L("UpToDateVersion"), current);
            StatusMessage = L("UpToDate");
        }
    }

    [RelayCommand]
    private async Task OpenUpdatePageAsync()
    {
        // Installed copies can swap themselves and relaunch; without an in-place
        // update the release page is opened in the browser instead.
        if (!CanUpdateInPlace)
        {
            OpenPath(string.IsNullOrWhiteSpace(UpdateUrl) ? DownloadPageUrl : UpdateUrl);
            HasUpdate = false;
            return;
        }

        // This guard keeps a second click from starting another install while one is running.
        if (IsUpdatingInPlace)
        {
            return;
        }

        IsUpdatingInPlace = true;
        UpdateProgressFraction = 0;
        UpdateProgressLabel = L("UpdateDownloading");

        var progress = new Progress<UpdateProgress>(report =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The fraction is clamped, so a report of 1.2 shows as 1 and a report of -0.1
                // shows as 0.
                UpdateProgressFraction = Math.Clamp(report.Fraction, 0, 1);
                // Any stage other than the three listed, including the final one, shows the
                // restarting label.
                UpdateProgressLabel = report.Stage switch
                {
                    UpdateStage.Downloading => L("UpdateDownloading"),
                    UpdateStage.Verifying => L("UpdateVerifying"),
                    UpdateStage.Installing => L("UpdateInstalling"),
                    _ => L("UpdateRestarting"),
                };
            });
        });

        string? error = await _updateInstaller.InstallAsync(
            _updateArtifact, progress, CancellationToken.None);
        if (error is not null)
        {
            // The relaunch never happened; show the error and let the next click
            // open the page instead.
            IsUpdatingInPlace = false;
            HasErrorBanner = true;
            ErrorBannerMessage = error;
            // Clearing the artifact and re-raising CanUpdateInPlace makes the next click take the
            // browser branch above.
            _updateArtifact = null;
            OnPropertyChanged(nameof(CanUpdateInPlace));
            return;
        }

        // The copy script is waiting for our children and us to disappear.
        UpdateProgressLabel = L("UpdateRestarting");
        // Child processes are shut down before the desktop lifetime, so none of them outlives the
        // app.
        ShutdownChildren();
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    /// <summary>
    /// Looks up a localized string for the current culture through the shared LocalizationManager.
    /// </summary>
    private static string L(string key) => LocalizationManager.Instance[key];

    /// <summary>Path of the microphone sidecar recording for an online-meeting audio
    /// file: "<name>.wav" → "<name>.mic.wav" (the speaker file keeps the plain
    /// name so recordings made before sidecars existed keep working).</summary>
    private static string MicSidecarPath(string audioFilePath)
        => Path.ChangeExtension(audioFilePath, ".mic.wav");

    /// <summary>
    /// The detected app name is formatted into the localized template, so it is re-raised whenever
    /// MeetingDetectedApp changes.
    /// </summary>
    public string MeetingDetectedText => string.Format(L("MeetingDetectedText"), MeetingDetectedApp);

    private void OnMeetingDetected(string app)
    {
        // Detections are dropped while a recording or a processing run is active, or while capture
        // may not start, so the banner never interrupts a session.
        if (!MeetingDetectionEnabled || IsRecording || IsBusy || !_captureStartAllowed)
        {
            return;
        }

        MeetingDetectedApp = app;
        OnPropertyChanged(nameof(MeetingDetectedText));
        ShowMeetingDetectedBanner = true;
    }

    [RelayCommand]
    private async Task StartDetectedMeetingRecordingAsync()
    {
        ShowMeetingDetectedBanner = false;
        // The online-meeting mode is forced before recording, because the detection came from a
        // meeting app.
        SelectedMeetingMode = FindOption(MeetingModes, MeetingMode.OnlineMeeting);
        // Going home first persists settings and clears the form, but ShowHomeAsync returns early
        // when navigation is blocked; recording still starts afterwards, titled after the app,
        // since a recording needs a title and the cleared form has none.
        await ShowHomeAsync();
        Topic = MeetingDetectedApp;
        await StartRecording();
    }

    [RelayCommand]
    private void DismissMeetingBanner() => ShowMeetingDetectedBanner = false;

    /// <summary>Reads the per-recording notes sidecar (title + agenda/context).
    /// Empty string if the file doesn't exist (recording was made without the
    /// notes-composer, e.g. via the file picker).</summary>
    private static async Task<string> LoadNotesSidecarAsync(string audioFilePath)
    {
        // "call.wav" maps to "call.notes.txt", because ChangeExtension replaces only the last
        // extension.
        string notesPath = Path.ChangeExtension(audioFilePath, ".notes.txt");
        try
        {
            return File.Exists(notesPath) ? await File.ReadAllTextAsync(notesPath) : string.Empty;
        }
        catch
        {
            // Read-only folder, locked file, anything — don't fail the run over it.
            return string.Empty;
        }
    }

    private Task<TranscriptionResult> TranscribeSmartAsync(
        string audioFilePath, CancellationToken cancellationToken = default)
    {
        _lastDownloadMilestone = -1;   // fresh per-transcription tally
        // Accuracy and the cloud flag are pushed into the service before every run, so a changed
        // setting applies from the next transcription on.
        _transcriptionService.ConfigureAccuracy(CurrentTranscriptionAccuracy());
        _transcriptionService.EnableCloudTranscription(CloudTranscriptionEnabled);

        // Online-meeting recordings carry their microphone as a sidecar next to the
        // speaker/system file; transcribe them as a conversation with named sides.
        string micPath = MicSidecarPath(audioFilePath);
        return File.Exists(micPath)
            ? _transcriptionService.TranscribeConversationAsync(audioFilePath, micPath, cancellationToken)
            : _transcriptionService.TranscribeAsync(audioFilePath, cancellationToken);
    }

    /// <summary>
    /// A null or unknown value fails TryParse and falls back to Fast; "Balanced" parses to
    /// Balanced.
    /// </summary>
    private TranscriptionAccuracy CurrentTranscriptionAccuracy()
        => Enum.TryParse(SelectedTranscriptionAccuracy?.Value as string, out TranscriptionAccuracy accuracy)
            ? accuracy
            : TranscriptionAccuracy.Fast;

    /// <summary>
    /// The third argument is the stable value that is saved and parsed by
    /// CurrentTranscriptionAccuracy; only the labels depend on the culture.
    /// </summary>
    private static IReadOnlyList<SelectableOption> BuildTranscriptionAccuracies() =>
    [
        new SelectableOption(L("AccuracyFast"), L("AccuracyFastSub"), "Fast"),
        new SelectableOption(L("AccuracyBalanced"), L("AccuracyBalancedSub"), "Balanced"),
        new SelectableOption(L("AccuracyHigh"), L("AccuracyHighSub"), "High"),
    ];

    // ── UI options ────────────────────────────────────────────────────────────
    private static IReadOnlyList<SelectableOption> BuildMeetingModes() =>
    [
        new SelectableOption(L("OnlineMeeting"),    L("OnlineMeetingSub"),    MeetingMode.OnlineMeeting,   "🖥"),
        new SelectableOption(L("PhysicalMeeting"),  L("PhysicalMeetingSub"),  MeetingMode.PhysicalMeeting, "🎙"),
    ];

    /// <summary>
    /// The Auto entry is always first. Until LanguageToggles exists, every known language is
    /// listed; after that, only the enabled ones are.
    /// </summary>
    private IReadOnlyList<SelectableOption> BuildReportLanguages()
    {
        var list = new List<SelectableOption>
        {
            new(L("ReportLanguageAuto"), L("ReportLanguageAutoSub"), "")
        };
        var source = LanguageToggles is null
            ? LocalizationManager.Languages
            : LanguageToggles.Where(t => t.IsEnabled).Select(t => t.Language);
        foreach (var l in source)
        {
            list.Add(new SelectableOption(l.Name, l.Label, l.Code));
        }
        return list;
    }

    /// <summary>Called from the toggle view-model: rebuild the live pickers and
    /// persist the choice.</summary>
    private void OnLanguageTogglesChanged()
    {
        // The flag is set while ApplyEnabledLanguages writes many toggles at once, so one batch
        // does not cause one rebuild and one save per toggle.
        if (_suppressLanguagePersist)
        {
            return;
        }
        RebuildAvailableLanguages();
        // The save is not awaited, so the toggle handler returns at once.
        _ = PersistSettingsAsync();
    }

    private void RebuildAvailableLanguages()
    {
        AvailableLanguages.Clear();
        foreach (var t in LanguageToggles)
        {
            if (t.IsEnabled)
            {
                AvailableLanguages.Add(t.Language);
            }
        }
        // Never let the picker run dry: at least one language must be selectable.
        if (AvailableLanguages.Count == 0)
        {
            AvailableLanguages.Add(Languages[0]);
        }
        // If the current UI language was disabled, "en" is preferred, otherwise the first enabled
        // language; for example, with only "de" and "fa" enabled, "de" is picked.
        if (SelectedLanguage is null || AvailableLanguages.All(l => l.Code != SelectedLanguage.Code))
        {
            SelectedLanguage = AvailableLanguages.FirstOrDefault(l => l.Code == "en")
                               ?? AvailableLanguages[0];
        }

        // The report-language picker lists the same enabled languages plus Auto;
        // keep its selection by code so the ComboBox holder survives the rebuild.
        object? keptReportLanguage = SelectedReportLanguage?.Value;
        ReportLanguages = BuildReportLanguages();
        OnPropertyChanged(nameof(ReportLanguages));
        SelectedReportLanguage = FindOption(ReportLanguages, keptReportLanguage ?? "");
    }

    /// <summary>Applies a persisted "en,de,fa" list to the toggles. Languages the
    /// list doesn't know (added in a newer version) stay at their default.</summary>
    private void ApplyEnabledLanguages(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return; // no persisted choice → keep all enabled by default
        }

        // For example, " en, DE ,," gives ["en", "DE"] after trimming and dropping the empty
        // entries.
        string[] enabled = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _suppressLanguagePersist = true;
        foreach (var toggle in LanguageToggles)
        {
            // Locked toggles stay enabled whatever the list says; the comparison ignores case, so
            // "DE" enables the "de" toggle.
            toggle.IsEnabled = toggle.Locked
                               || enabled.Contains(toggle.Language.Code, StringComparer.OrdinalIgnoreCase);
        }
        // The flag is cleared before the single rebuild, so that rebuild still runs; it does not
        // save the settings it just loaded.
        _suppressLanguagePersist = false;
        RebuildAvailableLanguages();
    }

    private void OnUiCultureChanged(object? sender, EventArgs e)
    {
        // Rebuild language-dependent option lists while preserving selection
        object? mode        = SelectedMeetingMode?.Value;
        object? repLang     = SelectedReportLanguage?.Value;
        object? transAccuracy = SelectedTranscriptionAccuracy?.Value;

        MeetingModes      = BuildMeetingModes();
        ReportLanguages = BuildReportLanguages();
        TranscriptionAccuracies = BuildTranscriptionAccuracies();
        OnPropertyChanged(nameof(MeetingModes));
        OnPropertyChanged(nameof(ReportLanguages));
        OnPropertyChanged(nameof(TranscriptionAccuracies));

        // Each selection is restored only if one existed, matched by its culture-independent
        // value.
        if (mode is not null)       SelectedMeetingMode    = FindOption(MeetingModes,    mode);
        if (repLang is not null)    SelectedReportLanguage = FindOption(ReportLanguages, repLang);
        if (transAccuracy is not null) SelectedTranscriptionAccuracy = FindOption(TranscriptionAccuracies, transAccuracy);
        ReapplyLicenseLocalization();
        if (IsReportsScreen)
        {
            RefreshReports();
        }
        // This runs after the pickers have been rebuilt, on every culture change.
        ApplyCaptureSnapshot();
    }

    // ── State helpers ─────────────────────────────────────────────────────────
    private void RefreshActivePlayingRow()
    {
        // A row is highlighted only while audio is playing and not paused; the file-path
        // comparison ignores case.
        bool playing = !string.IsNullOrEmpty(SelectedAudioFilePath) && IsPlayingAudio && !IsPaused;
        foreach (var row in AudioRecordings)
        {
            row.IsActivelyPlaying = playing
                && string.Equals(row.FilePath, SelectedAudioFilePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// These are computed properties, so they are raised together whenever the recording or busy
    /// state changes.
    /// </summary>
    private void NotifyStateProperties()
    {
        OnPropertyChanged(nameof(CanStartRecording));
        OnPropertyChanged(nameof(CanNavigate));
        OnPropertyChanged(nameof(CanEditForm));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(CenterTitle));
        OnPropertyChanged(nameof(CenterSubtitle));
    }

    private void NotifyProcessingProperties()
    {
        OnPropertyChanged(nameof(CenterSubtitle));
        OnPropertyChanged(nameof(HasProcessingSteps));
        OnPropertyChanged(nameof(ProcessingProgress));
    }

    private void SetProcessingStep(int step, int total, string label)
    {
        ProcessingStep = step;
        ProcessingStepCount = total;
        ProcessingStepLabel = label;
        RecordingStatusText = label;
        // For example, step 2 of 4 labelled "Transcribing" gives "Step 2/4 - Transcribing".
        StatusMessage = $"Step {step}/{total} - {label}";
    }

    private void ResetProcessingSteps()
    {
        ProcessingStep = 0;
        ProcessingStepCount = 0;
        ProcessingStepLabel = string.Empty;
    }

    private void ClearValidation()
    {
        // Writing the empty message is skipped when there is no validation message.
        if (HasValidation)
        {
            ValidationMessage = string.Empty;
        }
    }

    /// <summary>
    /// Leaving a screen resets the form, including any open API error dialog.
    /// </summary>
    private void ClearFormInputs()
    {
        Topic              = string.Empty;
        MiniPrompt         = string.Empty;
        TranscriptFilePath = string.Empty;
        TranscriptText     = string.Empty;
        GeneratedReportPath = string.Empty;
        ClearValidation();
        if (HasApiError)
        {
            DismissApiError();
        }
    }

    [RelayCommand]
    private void DismissApiError()
    {
        HasApiError = false;
        ApiErrorTitle = string.Empty;
        ApiErrorMessage = string.Empty;
    }

    private void ShowApiError(string title, string message)
    {
        ApiErrorTitle = title;
        ApiErrorMessage = message;
        HasApiError = true;
    }

    private void ShowErrorBanner(string message)
    {
        ErrorBannerMessage = message;
        HasErrorBanner     = true;
    }

    [RelayCommand]
    private void DismissErrorBanner()
    {
        HasErrorBanner     = false;
        ErrorBannerMessage = string.Empty;
    }

    // Waveform animation ───────────────────────────────────────────────────────

    private void StartWaveformTimer()
    {
        // All levels reset to zero so a new session does not start from the previous one's
        // envelope.
        _currentAudioLevel = 0;
        _displayLevel = 0;
        _activity = 0;
        _pulseFrame = 0;
        // One height per bar, sized from the current bar collection.
        _barHeights = new double[WaveformBars.Count];

        _waveformTimer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(33),
        };
        _waveformTimer.Tick += (_, _) =>
        {
            // The timer stops itself once neither recording nor processing is active, so callers
            // need not stop it.
            if (!IsRecording && !IsBusy)
            {
                StopWaveformTimer();
                return;
            }

            _pulseFrame++;
            double target = _currentAudioLevel;

            // Envelope follower: snappy attack, patient release.
            double smoothing = target > _displayLevel ? 0.45 : 0.06;
            // Worked numbers: from 0 with a target of 1, one tick gives 0.45 and the next 0.6975;
            // falling from 1 toward 0, one tick gives 0.94.
            _displayLevel += (target - _displayLevel) * smoothing;
            // Without this snap the slow release would keep approaching zero in ever smaller
            // steps.
            if (_displayLevel < 0.001)
            {
                _displayLevel = 0;
            }

            // Activity (0..1) is what drives breathing, glow and the per-bar
            // dance. It deliberately trails the audio a little: the UI reacts to
            // sound instead of being it.
            double activityTarget = _currentAudioLevel > 0.02 ? 1 : 0;
            // With steady sound above 0.02, activity goes 0 → 0.25 → 0.4375; in silence it falls
            // by only 3% of the gap per tick.
            double activitySmoothing = activityTarget > _activity ? 0.25 : 0.03;
            _activity += (activityTarget - _activity) * activitySmoothing;

            ApplyWaveform(_displayLevel);
        };
        _waveformTimer.Start();
    }

    private void StopWaveformTimer()
    {
        _waveformTimer?.Stop();
        _waveformTimer = null;
        _displayLevel = 0;
        _currentAudioLevel = 0;
        _activity = 0;
        // An empty array rather than null, so a later ApplyWaveform call has no heights to walk.
        _barHeights = Array.Empty<double>();
        ApplyWaveform(0);
    }

    private void OnAudioLevelReceived(double level)
    {
        // Store target - _waveformTimer interpolates toward this at 30fps
        _currentAudioLevel = level;
    }

    [RelayCommand]
    private async Task SelectMeetingModeAsync(SelectableOption option)
    {
        // Choosing a mode is saved immediately, unlike a provider choice below, which is only
        // saved on navigation.
        if (option is null) return;
        SelectedMeetingMode = option;
        StatusMessage = option.Label + " selected.";
        await PersistSettingsAsync();
    }

    [RelayCommand]
    private void SelectProvider(SelectableOption option)
    {
        if (option is not null) SelectedProvider = option;
    }

    [RelayCommand]
    private async Task ShowHomeAsync()
    {
        // All three screens refuse to navigate while CanNavigate is false, and settings are saved
        // before the screen changes.
        if (!CanNavigate) return;
        await PersistSettingsAsync();
        ClearFormInputs();
        CurrentScreen = AppScreen.Home;
        RefreshReports();
    }

    [RelayCommand]
    private async Task ShowReportsAsync()
    {
        if (!CanNavigate) return;
        await PersistSettingsAsync();
        ClearFormInputs();
        // The list is refreshed before the screen is switched, so the reports screen opens on
        // current data.
        RefreshReports();
        CurrentScreen = AppScreen.Reports;
    }

    [RelayCommand]
    private async Task ShowSettingsAsync()
    {
        if (!CanNavigate) return;
        await PersistSettingsAsync();
        CurrentScreen = AppScreen.Settings;
    }

    [RelayCommand]
    private void OpenOutputDirectory()
    {
        // The folder is created if it is missing, so the shell is never asked to open a missing
        // path.
        EnsureOutputDirectory();
        OpenPath(OutputDirectory);
    }

    [RelayCommand]
    private void DeleteFile(string filePath)
    {
        // This only stages the deletion for the confirm dialog; nothing is removed until
        // ConfirmDelete runs.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return;

        PendingDeletePath = filePath;
        PendingDeleteFileName = Path.GetFileName(filePath);
        ShowDeleteConfirm = true;
    }

    [RelayCommand]
    private void ConfirmDelete()
    {
        if (string.IsNullOrWhiteSpace(PendingDeletePath))
            return;

        try
        {
            // Cascade: also remove any related files (transcript, audio, markdown)
            // that share the same base name in the same directory.
            string? dir = Path.GetDirectoryName(PendingDeletePath);
            string baseName = Path.GetFileName(PendingDeletePath);
            // Strip known suffixes to get the "root" of the session
            foreach (var suffix in new[] { ".transcript.txt", ".notes.txt", ".mic.wav", ".wav", ".md", ".txt" })
            {
                if (baseName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    baseName = baseName[..^suffix.Length];
                    break;
                }
            }

            int deletedCount = 0;
            // The directory is null for a root path, which skips the sibling scan.
            if (dir is not null)
            {
                foreach (var ext in new[] { ".wav", ".mic.wav", ".md", ".txt", ".transcript.txt", ".notes.txt" })
                {
                    string candidate = Path.Combine(dir, baseName + ext);
                    if (File.Exists(candidate))
                    {
                        File.Delete(candidate);
                        deletedCount++;
                    }
                }
            }

            // Also delete the exact file if it wasn't caught by the sibling scan
            if (deletedCount == 0)
            {
                File.Delete(PendingDeletePath);
                deletedCount = 1;
            }

            StatusMessage = deletedCount > 1
                ? $"Deleted {baseName} ({deletedCount} files)"
                : $"Deleted {PendingDeleteFileName}";
            RefreshReports();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not delete: {ex.Message}";
        }

        // The pending state is reset after the try block, so it is cleared whether the deletion
        // succeeded or failed.
        ShowDeleteConfirm = false;
        PendingDeletePath = string.Empty;
        PendingDeleteFileName = string.Empty;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        ShowDeleteConfirm = false;
        PendingDeletePath = string.Empty;
        PendingDeleteFileName = string.Empty;
    }

    [RelayCommand]
    private void DeleteCostLogEntry(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
            return;

        var item = ReportLog.FirstOrDefault(r => r.Id == entryId);
        PendingCostLogDeleteId = entryId;
        // If the entry is no longer in the loaded log, the dialog shows the raw id instead of a
        // topic.
        PendingCostLogDeleteTopic = item?.Topic ?? entryId;
        ShowCostLogDeleteConfirm = true;
    }

    [RelayCommand]
    private async Task ConfirmCostLogDelete()
    {
        if (string.IsNullOrWhiteSpace(PendingCostLogDeleteId))
            return;

        try
        {
            // On failure the log is not reloaded, but the dialog state below is still cleared.
            await _reportLogStore.DeleteAsync(PendingCostLogDeleteId, CancellationToken.None);
            StatusMessage = "Cost log entry deleted.";
            await RefreshReportLogAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not delete: {ex.Message}";
        }

        ShowCostLogDeleteConfirm = false;
        PendingCostLogDeleteId = string.Empty;
        PendingCostLogDeleteTopic = string.Empty;
    }

    [RelayCommand]
    private void CancelCostLogDelete()
    {
        ShowCostLogDeleteConfirm = false;
        PendingCostLogDeleteId = string.Empty;
        PendingCostLogDeleteTopic = string.Empty;
    }

    [RelayCommand]
    private void OpenReport(object? item)
    {
        // Both list kinds open their own file; any other item is ignored.
        string? path = item switch
        {
            ReportListItemViewModel r    => r.FilePath,
            AudioRecordingViewModel a    => a.FilePath,
            _                            => null
        };
        if (path is not null) OpenPath(path);
    }

    [RelayCommand]
    private void OpenAudioReport(object? item)
    {
        // Only an audio row that already has a report opens it.
        if (item is AudioRecordingViewModel audioItem && audioItem.ReportFilePath is not null)
            OpenPath(audioItem.ReportFilePath);
    }

    [RelayCommand]
    private void BeginRenameReport()
    {
        if (string.IsNullOrWhiteSpace(SelectedReportFilePath))
            return;
        RenameReportInput = SelectedReportTitle;
        IsRenamingReport  = true;
    }

    [RelayCommand]
    private void CancelRenameReport()
    {
        IsRenamingReport  = false;
        RenameReportInput = string.Empty;
    }

    [RelayCommand]
    private async Task SaveRenameReportAsync()
    {
        // The path is read once into a local, so every later step works on the same file even if
        // the selection changes during the awaits.
        string path = SelectedReportFilePath;
        string newTitle = (RenameReportInput ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || newTitle.Length == 0)
        {
            CancelRenameReport();
            return;
        }

        try
        {
            // Rewrite the report's first "# " heading with the new title, or
            // insert a heading if the report has none.
            string[] lines = await File.ReadAllLinesAsync(path);
            bool replaced = false;
            for (int i = 0; i < lines.Length; i++)
            {
                // Only a top-level heading matches: "## Notes" does not start with "# ", so a
                // report that has only subheadings gets a new heading and a blank line put in
                // front.
                if (lines[i].StartsWith("# ", StringComparison.Ordinal))
                {
                    lines[i] = "# " + newTitle;
                    replaced = true;
                    break;
                }
            }
            if (!replaced)
            {
                lines = new[] { "# " + newTitle, string.Empty }.Concat(lines).ToArray();
            }
            await File.WriteAllLinesAsync(path, lines);

            // Keep the cost-log topic in step with the new title; the log is keyed
            // by the report's file base name.
            try
            {
                string oldBase = Path.GetFileNameWithoutExtension(path);
                // The log is keyed by the file name without extension, which the rename does not
                // change, since only the file's contents are rewritten.
                await _reportLogStore.RenameTopicAsync(oldBase, newTitle, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A failed log update is only written to standard error; the report itself has
                // already been renamed.
                Console.Error.WriteLine("[rename] log topic update failed: " + ex.Message);
            }

            // Reflect the rename in the selected detail + the left rail.
            SelectedReportTitle = newTitle;
            RefreshReports();
            await RefreshReportLogAsync();
            // RefreshReports rebuilds the items, so the renamed report is found again by exact
            // path and reselected.
            ReportListItemViewModel? refreshed = Reports.FirstOrDefault(
                r => string.Equals(r.FilePath, path, StringComparison.Ordinal));
            if (refreshed is not null)
            {
                SelectReportDetail(refreshed);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Rename failed: " + ex.Message;
        }
        finally
        {
            IsRenamingReport  = false;
            RenameReportInput = string.Empty;
        }
    }

    [RelayCommand]
    private void SelectReportDetail(ReportListItemViewModel item)
    {
        if (item is null)
            return;
        ClearReportSelections();
        item.IsDetailSelected = true;
        // Playback is stopped before a report is shown, and the audio selection is cleared.
        StopAudioPlayback();
        SelectedAudioFilePath = string.Empty;  // clear audio selection

        LoadReportDetail(item.FilePath, item.Title, item.TimestampText);
    }

    [RelayCommand]
    private void SelectAudioDetail(AudioRecordingViewModel item)
    {
        if (item is null)
            return;
        ClearReportSelections();
        item.IsDetailSelected = true;
        StopAudioPlayback();
        // The path is kept so playback controls still target this recording while its detail is
        // shown.
        SelectedAudioFilePath = item.FilePath;   // keep so play button works

        if (item.HasReport)
        {
            LoadReportDetail(item.ReportFilePath, item.Title, item.TimestampText);
        }
        else
        {
            // Audio-only view
            SelectedReportTitle    = item.Title;
            // The file path is left empty, so OpenSelectedReport and rename do nothing for an
            // audio-only recording.
            SelectedReportFileName = Path.GetFileName(item.FilePath);
            SelectedReportDate     = item.TimestampText;
            SelectedReportProvider = string.Empty;
            SelectedReportFilePath = string.Empty;
            SelectedReportSummary  = L("NoReportYetMsg");
            SelectedReportTopics.Clear();
            SelectedReportDecisions.Clear();
            SelectedReportActions.Clear();
            SelectedReportRisks.Clear();
            SelectedReportFollowUps.Clear();
            SelectedReportConfidence.Clear();
            HasSelectedReport = true;
            // These Has* flags are presumably computed from the lists cleared above, so they are
            // re-raised by hand after the clears.
            OnPropertyChanged(nameof(HasSelectedTopics));
            OnPropertyChanged(nameof(HasSelectedDecisions));
            OnPropertyChanged(nameof(HasSelectedActions));
            OnPropertyChanged(nameof(HasSelectedRisks));
            OnPropertyChanged(nameof(HasSelectedFollowUps));
        }
    }

    private void ClearReportSelections()
    {
        foreach (ReportListItemViewModel r in this.Reports)
            r.IsDetailSelected = false;
        foreach (AudioRecordingViewModel a in this.AudioRecordings)
            a.IsDetailSelected = false;
    }

    [RelayCommand]
    private void OpenSelectedReport()
    {
        if (!string.IsNullOrEmpty(SelectedReportFilePath))
            OpenPath(SelectedReportFilePath);
    }
}
