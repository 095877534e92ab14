/*
 * Drives the main window's meeting-to-report workflow. An audio file, a transcript file, or a
 * recording picked from the list is checked, settings and key are saved, and audio is transcribed
 * off the UI thread. The transcript then goes through the summary pipeline while a stage overlay
 * and the animated waveform show progress. Afterwards a log entry is appended, trial usage is
 * charged, the report and recording lists are rebuilt from the output folder, and the view jumps
 * to the new report. API keys live in the secret vault per provider and are mirrored into
 * per-provider inputs and into ApiKey when that provider is selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Licensing;
using IxleLia.Domain.Meetings;
using System.Globalization;
using System.IO;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private void ApplyCaptureSnapshot()
    {
        // The snapshot depends on the selected meeting mode, so this must run again whenever the
        // mode changes.
        var snapshot = _liveCaptureCapabilityService.GetSnapshot((MeetingMode)SelectedMeetingMode.Value);
        CaptureTitle = snapshot.Title;
        CaptureDetail = snapshot.Detail;
        CaptureRecommendedAction = snapshot.RecommendedAction;
        // Any readiness value not listed, including ones added later, shows as unsupported.
        CaptureReadinessLabel = snapshot.Readiness switch
        {
            LiveCaptureReadiness.Ready => L("CapReady"),
            LiveCaptureReadiness.PermissionRequired => L("CapPermissionRequired"),
            LiveCaptureReadiness.PrivateBetaImplementation => L("CapPreparing"),
            _ => L("CapUnsupported")
        };
        CaptureIsReady = snapshot.Readiness == LiveCaptureReadiness.Ready;
        // Starting is allowed one step earlier than CaptureIsReady: PermissionRequired still
        // permits a start, presumably so the permission can be requested then.
        _captureStartAllowed = snapshot.Readiness is LiveCaptureReadiness.Ready or LiveCaptureReadiness.PermissionRequired;
        // _captureStartAllowed is a plain field, so setting it raises nothing and
        // CanStartRecording must be announced by hand.
        OnPropertyChanged(nameof(CanStartRecording));
    }

    private async Task LoadProviderSecretAsync(AiProviderKind provider)
    {
        var secret = await _secretVault.GetSecretAsync(BuildSecretName(provider));
        // A missing secret becomes an empty string, so HasStoredKeyForSelectedProvider is false
        // both for no entry and for an empty stored value.
        ApiKey = secret ?? string.Empty;
        HasStoredKeyForSelectedProvider = !string.IsNullOrEmpty(ApiKey);
        // This also overwrites all three settings inputs with the stored values, discarding any
        // unsaved text typed there.
        await RefreshStoredKeyFlagsAsync();
        IsApiKeyOverrideVisible = false;
    }

    [RelayCommand]
    private void ToggleOpenAiKeyVisibilityInSettings() => IsOpenAiKeyRevealedInSettings = !IsOpenAiKeyRevealedInSettings;

    [RelayCommand]
    private void ToggleClaudeKeyVisibilityInSettings() => IsClaudeKeyRevealedInSettings = !IsClaudeKeyRevealedInSettings;

    [RelayCommand]
    private void ToggleGeminiKeyVisibilityInSettings() => IsGeminiKeyRevealedInSettings = !IsGeminiKeyRevealedInSettings;
    /// <summary>
    /// The main-screen key box shows when the selected provider has no stored key, or when the user
    /// has asked to override a stored one.
    /// </summary>
    public bool IsApiKeyInputVisibleOnMain => !HasStoredKeyForSelectedProvider || IsApiKeyOverrideVisible;

    private async Task RefreshStoredKeyFlagsAsync()
    {
        // A missing secret becomes empty here too, so each flag is true only for a non-empty
        // stored key.
        var openAi = await _secretVault.GetSecretAsync(BuildSecretName(AiProviderKind.OpenAI)) ?? string.Empty;
        var claude = await _secretVault.GetSecretAsync(BuildSecretName(AiProviderKind.Anthropic)) ?? string.Empty;
        var gemini = await _secretVault.GetSecretAsync(BuildSecretName(AiProviderKind.Google)) ?? string.Empty;
        HasStoredOpenAiKey = openAi.Length > 0;
        HasStoredClaudeKey = claude.Length > 0;
        HasStoredGeminiKey = gemini.Length > 0;
        OpenAiKeyInput = openAi;
        ClaudeKeyInput = claude;
        GeminiKeyInput = gemini;
    }

    [RelayCommand]
    private async Task SaveOpenAiKeyAsync() => await SaveProviderKeyAsync(AiProviderKind.OpenAI, OpenAiKeyInput);

    [RelayCommand]
    private async Task SaveClaudeKeyAsync() => await SaveProviderKeyAsync(AiProviderKind.Anthropic, ClaudeKeyInput);

    [RelayCommand]
    private async Task SaveGeminiKeyAsync() => await SaveProviderKeyAsync(AiProviderKind.Google, GeminiKeyInput);

    /// <summary>
    /// Removal goes through the normal save path with an empty string, so storing an empty value is
    /// how a key is deleted.
    /// </summary>
    [RelayCommand]
    private async Task RemoveOpenAiKeyAsync() => await SaveProviderKeyAsync(AiProviderKind.OpenAI, string.Empty);

    [RelayCommand]
    private async Task RemoveClaudeKeyAsync() => await SaveProviderKeyAsync(AiProviderKind.Anthropic, string.Empty);

    [RelayCommand]
    private async Task RemoveGeminiKeyAsync() => await SaveProviderKeyAsync(AiProviderKind.Google, string.Empty);

    private async Task SaveProviderKeyAsync(AiProviderKind provider, string input)
    {
        // Surrounding whitespace is trimmed before storing, so a pasted key with a trailing
        // newline is stored without it; input of only spaces stores an empty string, which counts
        // as removal.
        var trimmed = (input ?? string.Empty).Trim();
        try
        {
            await _secretVault.StoreSecretAsync(BuildSecretName(provider), trimmed);
        }
        catch (Exception exception)
        {
            // On a storage failure the method returns before any flag or input changes, so the UI
            // keeps showing the previous state.
            ShowApiError(L("ErrApiKeyStoreTitle"), exception.Message);
            return;
        }

        switch (provider)
        {
            case AiProviderKind.OpenAI:
                HasStoredOpenAiKey = trimmed.Length > 0;
                OpenAiKeyInput = trimmed;
                break;
            case AiProviderKind.Anthropic:
                HasStoredClaudeKey = trimmed.Length > 0;
                ClaudeKeyInput = trimmed;
                break;
            case AiProviderKind.Google:
                HasStoredGeminiKey = trimmed.Length > 0;
                GeminiKeyInput = trimmed;
                break;
        }

        // When the edited provider is the one selected on the main screen, the main key, its flag
        // and the override box are kept in step with what was just stored.
        if ((AiProviderKind)SelectedProvider.Value == provider)
        {
            ApiKey = trimmed;
            HasStoredKeyForSelectedProvider = trimmed.Length > 0;
            IsApiKeyOverrideVisible = false;
        }

        StatusMessage = L("SettingsApiKeySaved");
    }

    [RelayCommand]
    private void RevealMainApiKeyOverride() => IsApiKeyOverrideVisible = true;

    private async Task RunAnalysisAsync(string? audioFilePath = null, string? transcriptFilePath = null)
    {
        // IsBusy is set here but not cleared; the callers' finally blocks reset it.
        IsBusy = true;
        RecordingStatusText = L("StatusGeneratingReport");
        StatusMessage = L("StatusAnalyzing");
        ApplyWaveform(0.5);

        // Show full-screen generation overlay
        if (!IsGeneratingReport)
        {
            // The overlay is only rebuilt when it is not already showing, so a stage list a caller
            // set up first, such as the longer one with capture and transcribe stages, is kept.
            InitializeGenerationOverlay();
            IsGeneratingReport = true;
        }

        try
        {
            var progress = new Progress<PipelineProgressUpdate>(update =>
            {
                // Progress updates may arrive from pipeline worker threads, so each one is posted
                // to the Avalonia UI thread before it touches bound properties.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    RecordingStatusText = update.Status;
                    GenerationStageText = update.Status;
                    UpdateGenerationStage(update.StageKey, update.IsCompleted);
                });
            });

            var context = new MeetingContext(
                (MeetingMode)SelectedMeetingMode.Value,
                Topic.Trim(),
                MiniPrompt.Trim(),
                OutputDirectory.Trim(),
                (AiProviderKind)SelectedProvider.Value,
                transcriptFilePath ?? (string.IsNullOrWhiteSpace(TranscriptFilePath) ? null : TranscriptFilePath.Trim()),
                TranscriptText.Trim(),
                SelectedTemplate?.Id ?? "general",
                SelectedTemplate?.Template.SystemPrompt ?? string.Empty,
                SelectedReportLanguage.Value as string ?? "",
                ModelOverride: EffectiveModelId(),
                UserNotes: MeetingNotes.Trim());

            var result = await _meetingSummaryPipeline.RunAsync(new MeetingProcessingRequest(context, ApiKey.Trim()), progress, CancellationToken.None);

            GeneratedReportPath = result.OutputFilePath;
            // The cost suffix only appears for a positive estimate, to four decimals: 0.01234
            // gives " ($0.0123)", while 0 gives "Report saved.".
            var cost = result.CostInfo.EstimatedCostUsd > 0
                ? $" (${result.CostInfo.EstimatedCostUsd:F4})"
                : "";
            StatusMessage = $"Report saved{cost}.";

            // The log entry is written before the log is reloaded so that RefreshReportLogAsync
            // already sees the new entry.
            await SaveReportLogEntryAsync(result, context, audioFilePath);
            // The reports list must be rebuilt before the lookup below, which finds the new report
            // in Reports by its exact output path.
            RefreshReports();
            await RefreshReportLogAsync();

            // Charge trial usage using the real audio duration.
            double realAudioMinutes = 0;
            // Without an explicit audio path the last recorded file is used; if neither exists, or
            // its duration can't be read, zero minutes are charged but one report is still
            // counted.
            var trialAudioPath = audioFilePath ?? LastAudioFilePath;
            if (!string.IsNullOrWhiteSpace(trialAudioPath) && File.Exists(trialAudioPath))
            {
                try
                {
                    var f = new FileInfo(trialAudioPath);
                    // Duration comes back in seconds, so 90 seconds charges 1.5 minutes.
                    realAudioMinutes = GetWavDurationSec(trialAudioPath, f.Length) / 60.0;
                }
                catch { /* best-effort */ }
            }
            var license = await _licenseService.RecordTrialUsageAsync(usedReports: 1, usedAudioMinutes: realAudioMinutes);
            ApplyLicenseStatus(license);

            // Auto-navigate to the new report's detail page.
            try
            {
                CurrentScreen = AppScreen.Reports;
                ReportsTabIndex = 0; // Always show the Reports list tab
                var newReport = Reports.FirstOrDefault(r =>
                    string.Equals(r.FilePath, result.OutputFilePath, StringComparison.Ordinal));
                if (newReport is not null)
                {
                    SelectReportDetail(newReport);
                }
            }
            catch (Exception ex)
            {
                // A navigation failure is only logged, so the report counts as finished even if
                // its detail page can't open.
                Console.Error.WriteLine($"[reports] auto-navigate failed: {ex.Message}");
            }

            // Mark all stages done before transitioning
            foreach (var stage in GenerationStages)
            {
                // Stages the pipeline never reported on are forced to done so the overlay doesn't
                // close with items still pending.
                stage.State = "done";
            }
            // The short pause keeps the all-done state visible before the overlay closes.
            await Task.Delay(450);

            IsGeneratingReport = false;
        }
        catch
        {
            // On failure the overlay is hidden and the exception rethrown, leaving the error
            // display to the caller.
            IsGeneratingReport = false;
            throw;
        }
    }

    private void InitializeGenerationOverlay(bool forAutoPipeline = false)
    {
        // Stages are rebuilt each run, so state from a previous report never carries over.
        GenerationStages.Clear();

        // The auto pipeline puts capture and transcribe ahead of the six analysis stages; keys
        // must match the StageKey values the pipeline sends.
        if (forAutoPipeline)
        {
            GenerationStages.Add(new ReportStageViewModel("capture", L("GenStageCapture")));
            GenerationStages.Add(new ReportStageViewModel("transcribe", L("GenStageTranscribe")));
        }

        GenerationStages.Add(new ReportStageViewModel("load", L("GenStageLoad")));
        GenerationStages.Add(new ReportStageViewModel("normalize", L("GenStageNormalize")));
        GenerationStages.Add(new ReportStageViewModel("chunk", L("GenStageChunk")));
        GenerationStages.Add(new ReportStageViewModel("analyze", L("GenStageAnalyze")));
        GenerationStages.Add(new ReportStageViewModel("synthesize", L("GenStageSynthesize")));
        GenerationStages.Add(new ReportStageViewModel("export", L("GenStageExport")));
        GenerationStageText = L("GenStageStarting");
    }

    private void UpdateGenerationStage(string key, bool isCompleted)
    {
        // Finds the stage whose key matches; a key with no stage is ignored.
        var targetIndex = -1;
        for (var i = 0; i < GenerationStages.Count; i++)
        {
            if (GenerationStages[i].Key == key)
            {
                targetIndex = i;
                break;
            }
        }

        if (targetIndex < 0) return;

        // Every stage before the target is marked done, so skipped or silent stages still catch
        // up. For example "chunk" in the normal list marks load and normalize done and chunk
        // running.
        for (var i = 0; i < targetIndex; i++)
        {
            GenerationStages[i].State = "done";
        }
        GenerationStages[targetIndex].State = isCompleted ? "done" : "running";
    }

    private async Task SaveReportLogEntryAsync(MeetingProcessingResult result, MeetingContext context, string? audioFilePath)
    {
        try
        {
            // The Id is the report file name without extension, tying the log entry to the report
            // file on disk.
            var entry = new Domain.Reports.ReportLogEntry(
                Id: Path.GetFileNameWithoutExtension(result.OutputFilePath),
                Timestamp: DateTimeOffset.Now,
                Topic: context.Topic,
                MeetingMode: context.MeetingMode.ToString(),
                Provider: result.CostInfo.ProviderName,
                Model: result.CostInfo.ModelName,
                ReportFilePath: result.OutputFilePath,
                AudioFilePath: audioFilePath ?? LastAudioFilePath,
                TranscriptFilePath: context.TranscriptFilePath,
                ChunkCount: result.ChunkCount,
                TranscriptCharCount: context.TranscriptText.Length,
                EstimatedInputTokens: result.CostInfo.EstimatedInputTokens,
                EstimatedOutputTokens: result.CostInfo.EstimatedOutputTokens,
                EstimatedCostUsd: result.CostInfo.EstimatedCostUsd,
                Status: "Success");
            await _reportLogStore.AppendAsync(entry);
        }
        catch { /* best-effort */ }
    }

    private async Task RefreshReportLogAsync()
    {
        try
        {
            var entries = await _reportLogStore.LoadAllAsync();
            // The list is rebuilt from the store each time, newest first, instead of inserting the
            // single new entry.
            ReportLog.Clear();
            foreach (var e in entries.OrderByDescending(e => e.Timestamp))
            {
                ReportLog.Add(new ReportLogItemViewModel(
                    e.Id,
                    e.Topic,
                    e.Timestamp.ToString("dd MMM yyyy HH:mm", CultureInfo.CurrentCulture),
                    e.Provider,
                    e.Model,
                    $"~{e.EstimatedInputTokens + e.EstimatedOutputTokens:N0} tokens",
                    e.EstimatedCostUsd,
                    e.ReportFilePath ?? string.Empty,
                    e.AudioFilePath ?? string.Empty,
                    e.Status));
            }
            // These are computed from ReportLog, so they are raised by hand after the rebuild.
            OnPropertyChanged(nameof(HasReportLog));
            OnPropertyChanged(nameof(TotalCostText));
        }
        catch { /* best-effort UI update */ }
    }

    [RelayCommand]
    private void GenerateReportFromAudio(object? item)
    {
        if (item is not AudioRecordingViewModel audio)
        {
            return;
        }

        // Requests made while busy or recording are dropped silently.
        if (IsBusy || IsRecording)
        {
            return;
        }

        // The chosen recording is held until the popup is confirmed or cancelled.
        _pendingAudioForReport = audio;
        // A topic the user already typed is kept; only an empty topic takes the recording's title.
        if (string.IsNullOrWhiteSpace(Topic))
        {
            Topic = audio.Title;
        }
        ShowGeneratePopup = true;
    }

    [RelayCommand]
    private void CancelGenerate()
    {
        ShowGeneratePopup = false;
        // Clearing the pending recording makes a later ConfirmGenerate a no-op.
        _pendingAudioForReport = null;
    }

    [RelayCommand]
    private async Task ConfirmGenerate()
    {
        if (_pendingAudioForReport is null) return;

        // The key is checked before the general validation, so a missing key is the message shown
        // first.
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            ValidationMessage = L("ValApiKey");
            return;
        }

        if (!ValidateBeforeRecording())
        {
            return;
        }

        var audio = _pendingAudioForReport;
        ShowGeneratePopup = false;
        // The pending recording is cleared before any awaiting, so a second confirm during the run
        // returns at once.
        _pendingAudioForReport = null;

        try
        {
            await PersistSettingsAsync();
            IsBusy = true;
            ShowLoadingOverlay = true;
            LoadingMessage = L("StatusTranscribing");
            StartWaveformTimer();
            ApplyWaveform(0.15);

            var provider = (AiProviderKind)SelectedProvider.Value;
            _transcriptionService.Configure(provider, ApiKey);
            // The loading message shows the label of whichever transcription method Configure
            // selected for this provider and key.
            LoadingMessage = _transcriptionService.GetTranscriptionMethodLabel();
            SetProcessingStep(1, 2, LoadingMessage);
            // Transcription runs on the thread pool to keep the UI responsive; the result comes
            // back here before bound properties are set.
            var transcription = await Task.Run(() => TranscribeSmartAsync(audio.FilePath));

            // Notes saved beside the recording are loaded so the report can use them.
            MeetingNotes = await LoadNotesSidecarAsync(audio.FilePath);
            TranscriptText = transcription.TranscriptText;
            TranscriptFilePath = transcription.TranscriptFilePath;

            if (string.IsNullOrWhiteSpace(TranscriptText))
            {
                StatusMessage = L("StatusTranscribeEmpty");
                // An empty transcript stops before analysis; the finally block still resets the
                // busy state and overlays.
                return;
            }

            if (File.Exists(transcription.TranscriptFilePath))
            {
                // A transcript copy is only made when the transcription produced a file on disk.
                await CopyFileToOutputAsync(transcription.TranscriptFilePath, overwrite: true);
            }

            LoadingMessage = L("StatusGeneratingReport");
            SetProcessingStep(2, 2, L("StatusGeneratingReport"));
            await RunAnalysisAsync(audioFilePath: audio.FilePath, transcriptFilePath: transcription.TranscriptFilePath);
        }
        catch (Exception exception)
        {
            // Errors from transcription and from RunAnalysisAsync, which rethrows, both end up
            // here.
            ShowApiError(L("ErrReportGenericTitle"), exception.Message);
            StatusMessage = $"Failed: {exception.Message}";
        }
        finally
        {
            // Runs on success, early return and failure alike, returning the UI to its idle state
            // and refreshing the lists in case files were written.
            StopWaveformTimer();
            IsBusy = false;
            ShowLoadingOverlay = false;
            LoadingMessage = string.Empty;
            ResetProcessingSteps();
            RecordingStatusText = L("StatusReady");
            ApplyWaveform(0);
            RefreshReports();
        }
    }

    [RelayCommand]
    private async Task ImportFileAndReport(string? filePath)
    {
        // Validation runs before the busy check, so a validation message can appear even while
        // another job runs.
        if (string.IsNullOrWhiteSpace(filePath)) return;

        if (!ValidateBeforeRecording())
        {
            return;
        }

        if (IsBusy || IsRecording)
        {
            return;
        }

        try
        {
            await PersistSettingsAsync();
            IsBusy = true;
            StartWaveformTimer();
            ApplyWaveform(0.15);

            // The extension is lowercased, so ".WAV" and ".wav" both take the audio path; every
            // other extension is read as plain transcript text.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            string? audioPath = null;

            if (ext is ".wav" or ".mp3" or ".m4a" or ".ogg" or ".flac")
            {
                audioPath = filePath;
                var provider = (AiProviderKind)SelectedProvider.Value;
                _transcriptionService.Configure(provider, ApiKey);
                SetProcessingStep(1, 2, _transcriptionService.GetTranscriptionMethodLabel());
                var transcription = await Task.Run(() => TranscribeSmartAsync(filePath));
                // Audio imports also pick up a notes sidecar beside the imported file.
                MeetingNotes = await LoadNotesSidecarAsync(filePath);
                TranscriptText = transcription.TranscriptText;
                TranscriptFilePath = transcription.TranscriptFilePath;

                if (string.IsNullOrWhiteSpace(TranscriptText))
                {
                    StatusMessage = L("StatusTranscribeEmpty");
                    return;
                }
                SetProcessingStep(2, 2, L("StatusGeneratingReport"));
            }
            else
            {
                // A text file becomes the transcript as it is, and the file itself is recorded as
                // the transcript path; with no transcription, the progress has one step instead of
                // two.
                TranscriptText = await File.ReadAllTextAsync(filePath);
                TranscriptFilePath = filePath;
                SetProcessingStep(1, 1, L("StatusGeneratingReport"));
            }

            // For text imports audioPath stays null, so RunAnalysisAsync falls back to the last
            // recorded audio for logging and trial minutes.
            await RunAnalysisAsync(audioFilePath: audioPath, transcriptFilePath: TranscriptFilePath);
        }
        catch (Exception exception)
        {
            ShowApiError(L("ErrImportTitle"), exception.Message);
            StatusMessage = $"Failed: {exception.Message}";
        }
        finally
        {
            StopWaveformTimer();
            IsBusy = false;
            ResetProcessingSteps();
            RecordingStatusText = L("StatusReady");
            ApplyWaveform(0);
            RefreshReports();
        }
    }

    private async Task PersistSettingsAsync()
    {
        if (_restoringSettings) return;
        // The output folder is ensured before saving so the stored path points at an existing
        // folder.
        EnsureOutputDirectory();
        var settings = new AppSettings(
            (MeetingMode)SelectedMeetingMode.Value,
            (AiProviderKind)SelectedProvider.Value,
            OutputDirectory.Trim(),
            Topic.Trim(),
            MiniPrompt.Trim(),
            string.IsNullOrWhiteSpace(TranscriptFilePath) ? null : TranscriptFilePath.Trim(),
            SelectedLanguage?.Code ?? "en",
            SelectedReportLanguage?.Value as string ?? "",
            string.Join(",", LanguageToggles.Where(t => t.IsEnabled).Select(t => t.Language.Code)),
            PreferredModels: SerializePreferredModels(),
            TranscriptionAccuracy: SelectedTranscriptionAccuracy?.Value as string ?? "Fast",
            MeetingDetectionEnabled: MeetingDetectionEnabled,
            CloudTranscriptionEnabled: CloudTranscriptionEnabled);

        await _settingsStore.SaveAsync(settings);

        // The key is only stored when non-empty, so a blank main-screen field never erases a key
        // already in the vault.
        if (!string.IsNullOrWhiteSpace(ApiKey))
        {
            await _secretVault.StoreSecretAsync(BuildSecretName((AiProviderKind)SelectedProvider.Value), ApiKey.Trim());
        }
    }

    private void RefreshReports()
    {
        EnsureOutputDirectory();
        // Both lists are rebuilt from the folder each time, so renamed or deleted files and the
        // current search text are always reflected.
        Reports.Clear();
        AudioRecordings.Clear();

        // Build lookups by base name (e.g. "standup-2026-04-19-14-30-00")
        // Report path is always: file.md, file.transcript.txt
        // Audio path is: file.wav
        var reportsByBase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // If two .md files share a base name, the one enumerated last wins the pairing.
        foreach (var mdPath in Directory.EnumerateFiles(OutputDirectory, "*.md", SearchOption.TopDirectoryOnly))
        {
            var baseName = ExtractBaseName(Path.GetFileName(mdPath));
            reportsByBase[baseName] = mdPath;
        }

        // Walk audio (.wav) files and pair each with its matching .md report
        var audioBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var wavPath in Directory.EnumerateFiles(OutputDirectory, "*.wav", SearchOption.TopDirectoryOnly)
            .Where(f => !f.EndsWith(".mic.wav", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => File.GetLastWriteTimeUtc(f)))
        {
            var wavName = Path.GetFileName(wavPath);
            var baseName = ExtractBaseName(wavName);

            string? reportFilePath = null;
            // A recording is linked to a report only when both share the same base name,
            // case-insensitively.
            if (reportsByBase.TryGetValue(baseName, out var foundReport))
            {
                reportFilePath = foundReport;
                audioBases.Add(baseName);
            }

            var item = CreateAudioRecordingItem(wavPath, reportFilePath);
            // Single global search matches title OR any stored transcript OR notes.
            if (MatchesSearchWithContent(item.Title, new[]
                {
                    reportFilePath,
                    Path.ChangeExtension(wavPath, ".transcript.txt"),
                    Path.ChangeExtension(wavPath, ".notes.txt")
                }))
            {
                AudioRecordings.Add(item);
            }
        }

        // All .md reports, newest first
        foreach (var mdPath in Directory.EnumerateFiles(OutputDirectory, "*.md", SearchOption.TopDirectoryOnly)
            .OrderByDescending(f => File.GetLastWriteTimeUtc(f)))
        {
            // Every .md report is listed, whether or not a recording is paired with it.
            var item = CreateReportItem(mdPath);
            if (MatchesSearchWithContent(item.Title, new[] { mdPath, Path.ChangeExtension(mdPath, ".transcript.txt") }))
            {
                Reports.Add(item);
            }
        }

        // These flags are computed from the collections, so they are raised by hand after the
        // rebuild.
        OnPropertyChanged(nameof(HasReports));
        OnPropertyChanged(nameof(HasNoReports));
        OnPropertyChanged(nameof(HasAudioRecordings));
        OnPropertyChanged(nameof(HasNoAudioRecordings));

        // If the selected detail item's files got deleted, close the detail view.
        DropDetailIfFilesAreGone();

        OnPropertyChanged(nameof(HasAnything));
        OnPropertyChanged(nameof(TotalReportCount));
        OnPropertyChanged(nameof(HomeReportsText));
        OnPropertyChanged(nameof(ReportsSummary));
    }

    private void DropDetailIfFilesAreGone()
    {
        // Runs after every list refresh; nothing happens when no detail view is open.
        if (!HasSelectedReport) return;
        // An empty path counts as missing, so a detail opened from audio alone closes once that
        // audio is deleted.
        var reportGone = string.IsNullOrEmpty(SelectedReportFilePath) || !File.Exists(SelectedReportFilePath);
        var audioGone = string.IsNullOrEmpty(SelectedAudioFilePath) || !File.Exists(SelectedAudioFilePath);

        // If BOTH the linked report and the linked audio are gone, close the detail view.
        // If only one is gone, keep showing whatever remains.
        if (!reportGone || !audioGone) return;

        ClearReportDetail();
    }

    private void ClearReportDetail()
    {
        // Playback is stopped as the detail closes, so audio from a closed item doesn't keep
        // playing.
        ClearReportSelections();
        StopAudioPlayback();
        HasSelectedReport = false;
        IsRenamingReport = false;
        SelectedReportTitle = string.Empty;
        SelectedReportDate = string.Empty;
        SelectedReportFileName = string.Empty;
        SelectedReportFilePath = string.Empty;
        SelectedReportProvider = string.Empty;
        SelectedReportSummary = string.Empty;
        SelectedAudioFilePath = string.Empty;
        SelectedReportTopics.Clear();
        SelectedReportDecisions.Clear();
        SelectedReportActions.Clear();
        SelectedReportRisks.Clear();
        SelectedReportFollowUps.Clear();
        SelectedReportConfidence.Clear();
        // These flags are computed from the cleared collections and need manual notification.
        OnPropertyChanged(nameof(HasSelectedTopics));
        OnPropertyChanged(nameof(HasSelectedDecisions));
        OnPropertyChanged(nameof(HasSelectedActions));
        OnPropertyChanged(nameof(HasSelectedRisks));
        OnPropertyChanged(nameof(HasSelectedFollowUps));
    }

    private static string ExtractBaseName(string fileName)
    {
        // Strip known extensions to get base name
        // "standup-2026-04-19-14-30-00.transcript.txt" → "standup-2026-04-19-14-30-00"
        // "standup-2026-04-19-14-30-00.wav" → "standup-2026-04-19-14-30-00"
        // "standup-2026-04-19-14-30-00.md" → "standup-2026-04-19-14-30-00"
        foreach (var ext in new[] { ".transcript.txt", ".wav", ".md", ".txt" })
        {
            if (fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                return fileName[..^ext.Length];
            }
        }
        // Any other extension is stripped the standard way, removing only its last dot part.
        return Path.GetFileNameWithoutExtension(fileName);
    }

    private static AudioRecordingViewModel CreateAudioRecordingItem(string wavPath, string? reportFilePath = null)
    {
        var fileName = Path.GetFileNameWithoutExtension(wavPath);
        // The title comes from the paired report's heading when that file exists, otherwise from
        // the recording's file name.
        var title = (!string.IsNullOrEmpty(reportFilePath) && File.Exists(reportFilePath))
            ? ExtractReportTitle(reportFilePath)
            : ExtractTopicFromFileName(wavPath);
        var label = string.IsNullOrEmpty(title) ? fileName : title;
        var date = File.GetLastWriteTime(wavPath).ToString("dd MMM yyyy HH:mm", CultureInfo.CurrentCulture);
        var info = new FileInfo(wavPath);
        var sizeMb = info.Length / (1024.0 * 1024.0);
        // Sizes over 1 MB show in MB to one decimal; smaller ones in whole KB, so 512000 bytes
        // shows as "500 KB".
        var size = sizeMb > 1.0 ? $"{sizeMb:0.0} MB" : $"{info.Length / 1024.0:0} KB";
        var durationSec = GetWavDurationSec(wavPath, info.Length);
        // At a minute or more the format is m:ss, so 125.7 seconds gives "2:05"; under a minute it
        // is whole seconds, so 42.9 gives "42s".
        var duration = durationSec >= 60
            ? $"{(int)(durationSec / 60)}:{(int)(durationSec % 60):D2}"
            : $"{(int)durationSec}s";
        return new AudioRecordingViewModel(label, date, size, duration, Path.GetFileName(wavPath), wavPath, reportFilePath);
    }

    private static ReportListItemViewModel CreateReportItem(string reportPath)
    {
        var title = ExtractReportTitle(reportPath);
        var topic = ExtractTopicFromFileName(reportPath);
        var date = File.GetLastWriteTime(reportPath).ToString("dd MMM yyyy HH:mm", CultureInfo.CurrentCulture);
        return new ReportListItemViewModel(title, topic, date, Path.GetFileName(reportPath), reportPath);
    }

    private static string ExtractTopicFromFileName(string reportPath)
    {
        var name = Path.GetFileNameWithoutExtension(reportPath);
        // The name is split into at most three parts, so everything after the second hyphen stays
        // together: "abc-def-ghi-jkl" gives "ghi jkl". Fewer than three parts gives an empty
        // topic.
        var parts = name.Split('-', 3, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 3 ? parts[2].Replace('-', ' ') : string.Empty;
    }

    private static string ExtractReportTitle(string reportPath)
    {
        try
        {
            // Only the first eight lines are checked for a top-level "# " heading; a "## " line
            // does not match.
            var firstLines = File.ReadLines(reportPath).Take(8);
            foreach (var line in firstLines)
            {
                if (line.StartsWith("# ", StringComparison.Ordinal))
                {
                    return line[2..].Trim();
                }
            }
        }
        catch
        {
        }

        // When there is no heading or the file can't be read, the text after the second hyphen is
        // used, or else the whole file name.
        var fallback = Path.GetFileNameWithoutExtension(reportPath);
        var parts = fallback.Split('-', 3, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 3 ? parts[2].Replace('-', ' ') : fallback;
    }

    private void ApplyWaveform(double level)
    {
        // Bar weights — small edges, tall center. Center bar (index 6) grows the most.
        double[] weights = { 4, 7, 13, 20, 28, 34, 38, 34, 28, 20, 13, 7, 4 };
        // Only as many bars as there are weights are driven; extra bars keep their height.
        var count = Math.Min(WaveformBars.Count, weights.Length);
        if (_barHeights.Length != WaveformBars.Count)
        {
            // A new array is all zeros, which makes the snap below take each bar straight to its
            // first target.
            _barHeights = new double[WaveformBars.Count];
        }

        // With 13 bars the center index is 6, the bar given the crest colour.
        var center = count / 2;

        for (var index = 0; index < count; index++)
        {
            // Sinusoidal wave travels across the bars. Phase offsets spread the pulse evenly.
            var wave = Math.Sin(_pulseFrame * 0.14 + index * 0.72);
            var idleOscillation = 4 + (1 + wave) * 1.6; // 4..7.2 — always alive

            // Amplitude data: level drives a spike on top of the bar envelope.
            var envelope = weights[index] * 0.5;
            var dataSpike = level * (1 + wave * 0.35) * (40 + index * 2);
            // The spike is scaled by _activity and the result clamped to 4..62. For example, with
            // level 0.5, index 6, wave 0 and activity 1: idle 5.6, envelope 19, spike 26, target
            // 50.6.
            var target = Math.Clamp(idleOscillation + (envelope + dataSpike) * _activity, 4, 62);

            // Smooth the transition between frames — single pole IIR.
            var smoothed = _barHeights[index];
            if (smoothed <= 0) smoothed = target;
            // Each frame moves 35 percent of the remaining gap, so a bar at 10 heading for 50.6
            // becomes about 24.2.
            smoothed += (target - smoothed) * 0.35;
            _barHeights[index] = smoothed;

            WaveformBars[index].Height = smoothed;

            var peakColor = index == center ? WaveCrestColor : WaveActiveColor;
            // The fill moves from the idle colour toward the peak colour as _activity rises, and
            // the center bar blends toward the crest colour instead.
            WaveformBars[index].Fill = BlendHex(WaveIdleColor, peakColor, _activity);
        }
    }

}
