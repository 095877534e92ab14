/*
 * Reacts to changes in the main window's observable state by raising change notices for derived
 * properties, starting or stopping meeting detection, switching culture and saving settings
 * through PersistSettingsAsync. Model choice is kept per provider in _preferredModels, and
 * _suppressModelEvents is set around code-driven edits so that the model and custom-id handlers
 * don't trigger each other. The fields at the top hold trial, template picker, custom template,
 * transcript chat and export state for the view.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxleLia.App.Localization;
using IxleLia.App.Services;
using IxleLia.Domain.Meetings;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Only read through its change handler, which renotifies ShouldShowTrialBuyNow.
    /// </summary>
    [ObservableProperty]
    private bool isTrialEndingSoon;

    [ObservableProperty]
    private TemplateOptionViewModel? selectedTemplate;

    /// <summary>
    /// Kept apart from SelectedTemplate. A change to either one reruns
    /// UpdateTemplateSelectionStates, but only a SelectedTemplate change renotifies the shown name
    /// and the delete flag.
    /// </summary>
    [ObservableProperty]
    private TemplateOptionViewModel? pendingTemplate;

    [ObservableProperty]
    private bool showTemplatePicker;

    [ObservableProperty]
    private bool showCustomTemplateEditor;

    [ObservableProperty]
    private string customTemplateName = string.Empty;

    [ObservableProperty]
    private string customTemplateDescription = string.Empty;

    [ObservableProperty]
    private string customTemplatePrompt = string.Empty;

    [ObservableProperty]
    private bool showTranscriptChat;

    [ObservableProperty]
    private string chatInput = string.Empty;

    [ObservableProperty]
    private bool isChatBusy;

    [ObservableProperty]
    private string chatError = string.Empty;

    [ObservableProperty]
    private bool isExportBusy;

    [ObservableProperty]
    private string exportStatusMessage = string.Empty;

    partial void OnCurrentScreenChanged(AppScreen value)
    {
        // These screen flags are derived from CurrentScreen and have no change events of their
        // own, so each is raised here.
        OnPropertyChanged(nameof(IsHomeScreen));
        OnPropertyChanged(nameof(IsSessionScreen));
        OnPropertyChanged(nameof(IsReportsScreen));
        OnPropertyChanged(nameof(IsSettingsScreen));
        OnPropertyChanged(nameof(IsNewMeetingScreen));
    }

    partial void OnSelectedMeetingModeChanged(SelectableOption? value)
    {
        // The options' selection marks and the capture snapshot are updated before the session and
        // centre labels are renotified.
        UpdateSelectionStates(MeetingModes, value);
        ApplyCaptureSnapshot();
        OnPropertyChanged(nameof(SessionTitle));
        OnPropertyChanged(nameof(SessionSubtitle));
        OnPropertyChanged(nameof(CaptureSourceLabel));
        OnPropertyChanged(nameof(CenterSubtitle));
    }

    partial void OnSelectedProviderChanged(SelectableOption? value)
    {
        UpdateSelectionStates(Providers, value);
        // Rebuilds the model list for the new provider, then starts loading its stored secret.
        // That load is not awaited, so this handler returns before it finishes.
        PopulateModelsForProvider((AiProviderKind)value!.Value);
        LoadProviderSecretAsync((AiProviderKind)value.Value);
    }

    partial void OnSelectedTranscriptionAccuracyChanged(SelectableOption? value)
    {
        // Clearing the selection saves nothing.
        if (value is null)
        {
            return;
        }

        PersistSettingsAsync();
    }

    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        if (value is null)
        {
            return;
        }

        // The model list is rebuilt after the culture switch, so any localized model labels follow
        // the new language.
        LocalizationManager.Instance.SetCulture(value.Code);

        if (SelectedProvider is not null)
        {
            PopulateModelsForProvider((AiProviderKind)SelectedProvider.Value);
        }

        PersistSettingsAsync();
    }

    partial void OnSelectedModelChanged(ModelOption? value)
    {
        // Raised before any early return, so the view updates even when saving is suppressed or
        // the value is null.
        OnPropertyChanged(nameof(IsCustomModelSelected));
        if (_suppressModelEvents || value is null || SelectedProvider is null)
        {
            return;
        }

        // Choosing the custom entry saves nothing here. The typed id is stored later by
        // OnCustomModelIdChanged.
        if (value.IsCustom)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(CustomModelId))
        {
            // The flag makes OnCustomModelIdChanged return at once, so clearing a leftover custom
            // id neither overwrites the preset nor causes a second save.
            _suppressModelEvents = true;
            CustomModelId = string.Empty;
            _suppressModelEvents = false;
        }

        // For example, picking a preset with id "x" records "x" as this provider's preferred
        // model, then saves the settings.
        _preferredModels[(AiProviderKind)SelectedProvider.Value] = value.Id;
        PersistSettingsAsync();
    }

    partial void OnCustomModelIdChanged(string value)
    {
        if (_suppressModelEvents || SelectedProvider is null || !IsCustomModelSelected)
        {
            return;
        }

        var provider = (AiProviderKind)SelectedProvider.Value;
        // For example, "  my-model " is stored as "my-model", and null or all-blank input is
        // stored as an empty string.
        var normalized = value?.Trim() ?? string.Empty;
        _preferredModels[provider] = normalized.Length > 0 ? normalized : string.Empty;
        PersistSettingsAsync();
    }

    partial void OnReportsTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsReportsTab));
        OnPropertyChanged(nameof(IsRecordingsTab));
        OnPropertyChanged(nameof(IsCostsTab));
    }

    partial void OnReportSearchChanged(string value)
    {
        // Every change to the search text reruns RefreshReports.
        RefreshReports();
    }

    partial void OnTopicChanged(string value)
    {
        ClearValidation();
    }

    partial void OnApiKeyChanged(string value)
    {
        ClearValidation();
        // Editing the key clears validation and also hides any API error banner that is showing.
        if (HasApiError)
        {
            DismissApiError();
        }
    }

    partial void OnOutputDirectoryChanged(string value)
    {
        // EnsureOutputDirectory runs before the reports are reloaded from the new directory.
        EnsureOutputDirectory();
        RefreshReports();
    }

    partial void OnRecordingStatusTextChanged(string value)
    {
        // CenterSubtitle depends on both the status text and the elapsed text, so a change to
        // either renotifies it.
        OnPropertyChanged(nameof(CenterSubtitle));
    }

    partial void OnElapsedTextChanged(string value)
    {
        OnPropertyChanged(nameof(CenterSubtitle));
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Busy and recording changes share one notification helper.
        NotifyStateProperties();
    }

    partial void OnIsRecordingChanged(bool value)
    {
        NotifyStateProperties();
    }

    partial void OnValidationMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasValidation));
    }

    partial void OnHasApiErrorChanged(bool value)
    {
    }

    partial void OnProcessingStepChanged(int value)
    {
        NotifyProcessingProperties();
    }

    partial void OnProcessingStepCountChanged(int value)
    {
        NotifyProcessingProperties();
    }

    partial void OnProcessingStepLabelChanged(string value)
    {
    }

    partial void OnCloudTranscriptionEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(AudioStaysLocal));
        // The transcription service is switched directly. Persisting only records the choice.
        _transcriptionService.EnableCloudTranscription(value);
        PersistSettingsAsync();
    }

    partial void OnIsPlayingAudioChanged(bool value)
    {
        OnPropertyChanged(nameof(AudioPlayerStatusText));
        RefreshActivePlayingRow();
    }

    partial void OnSelectedAudioFilePathChanged(string value)
    {
        OnPropertyChanged(nameof(HasSelectedAudio));
        OnPropertyChanged(nameof(SelectedAudioFileName));
        UpdateSelectedAudioDuration();
    }

    partial void OnAudioElapsedTextChanged(string value)
    {
        OnPropertyChanged(nameof(AudioPlayerStatusText));
    }

    partial void OnAudioTotalTextChanged(string value)
    {
        OnPropertyChanged(nameof(AudioPlayerStatusText));
    }

    partial void OnMeetingDetectionEnabledChanged(bool value)
    {
        if (value)
        {
            // When there is no detector, only the setting is saved. Turning detection off also
            // hides any banner already shown.
            _meetingDetector?.Start();
        }
        else
        {
            _meetingDetector?.Stop();
            ShowMeetingDetectedBanner = false;
        }

        PersistSettingsAsync();
    }

    partial void OnIsApiKeyOverrideVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(IsApiKeyInputVisibleOnMain));
    }

    partial void OnHasStoredKeyForSelectedProviderChanged(bool value)
    {
        OnPropertyChanged(nameof(IsApiKeyInputVisibleOnMain));
    }

    partial void OnIsLicenseGateActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(ShouldShowTrialBanner));
        OnPropertyChanged(nameof(ShouldShowLicensedBadge));
        OnPropertyChanged(nameof(ShouldShowTrialBuyNow));
    }

    partial void OnIsTrialChanged(bool value)
    {
        OnPropertyChanged(nameof(ShouldShowTrialBanner));
    }

    partial void OnIsLicensedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShouldShowLicensedBadge));
    }

    partial void OnTrialUsageDetailChanged(string value)
    {
        OnPropertyChanged(nameof(HasTrialUsageDetail));
    }

    partial void OnTelemetryEnabledChanged(bool value)
    {
        // This setting goes straight to the telemetry service rather than through
        // PersistSettingsAsync.
        _telemetryService.SetEnabledAsync(value, CancellationToken.None);
    }

    partial void OnIsTrialEndingSoonChanged(bool value)
    {
        OnPropertyChanged(nameof(ShouldShowTrialBuyNow));
    }

    partial void OnSelectedTemplateChanged(TemplateOptionViewModel? value)
    {
        UpdateTemplateSelectionStates();
        OnPropertyChanged(nameof(SelectedTemplateName));
        OnPropertyChanged(nameof(CanDeleteSelectedTemplate));
    }

    partial void OnPendingTemplateChanged(TemplateOptionViewModel? value)
    {
        UpdateTemplateSelectionStates();
    }
}
