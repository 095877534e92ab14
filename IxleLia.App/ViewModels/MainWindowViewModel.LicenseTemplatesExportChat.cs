/*
 * Drives the main window's license, template, export, clipboard and transcript-chat behaviour by
 * turning user commands into calls on injected services and writing the results back into bindable
 * properties. All license state flows through ApplyLicenseStatus, which caches the last status and
 * recomputes every headline, flag and countdown from it. Templates are loaded from a store into an
 * observable list and chosen through a pending pick that only becomes current on confirmation.
 * Export and chat both look up the report log entry whose file path matches the selected report,
 * then pass a rebuilt report or the transcript on to an exporter or chat service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;
using IxleLia.Domain.Reports;
using IxleLia.Domain.Templates;
using IxleLia.Domain.Licensing;
using IxleLia.Infrastructure.Telemetry;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Linearly interpolates each channel and formats the result as an uppercase "#RRGGBB" string.
    /// For example, black to white at t = 0.5 gives 127.5 per channel, which rounds to 128 and
    /// yields "#808080".
    /// </summary>
    private static string BlendHex((int R, int G, int B) from, (int R, int G, int B) to, double t)
    {
        // A t outside 0..1 is clamped, so the result never overshoots either endpoint colour.
        t = Math.Clamp(t, 0, 1);
        var r = (int)Math.Round(from.R + (to.R - from.R) * t);
        var g = (int)Math.Round(from.G + (to.G - from.G) * t);
        var b = (int)Math.Round(from.B + (to.B - from.B) * t);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    private static void UpdateSelectionStates(IEnumerable<SelectableOption> options, SelectableOption selected)
    {
        foreach (var option in options)
        {
            // This uses reference equality, so only the exact selected instance is flagged; an
            // equal but distinct option object stays unselected.
            option.IsSelected = ReferenceEquals(option, selected);
        }
    }
    private static SelectableOption FindOption(IEnumerable<SelectableOption> options, object value)
    {
        // Falls back to the first option when no value matches; First() throws if the option
        // sequence is empty.
        return options.FirstOrDefault(option => Equals(option.Value, value)) ?? options.First();
    }

    private void EnsureOutputDirectory()
    {
        if (string.IsNullOrWhiteSpace(OutputDirectory))
        {
            // A blank directory is replaced with Documents/IxleLia/Reports and written back,
            // so later reads see the resolved path.
            OutputDirectory = GetDefaultOutputDirectory();
        }

        // CreateDirectory also creates missing parent folders and does nothing if the folder
        // already exists.
        Directory.CreateDirectory(OutputDirectory);
    }

    private static string GetDefaultOutputDirectory()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        return Path.Combine(documents, "IxleLia", "Reports");
    }

    private static string BuildSecretName(AiProviderKind provider)
    {
        // Uses the enum member name, e.g. "provider-Anthropic"; the vault lookup in
        // RunChatTurnAsync depends on this exact format.
        return $"provider-{provider}";
    }

    private void OpenPath(string path)
    {
        try
        {
            ProcessStartInfo psi;
            // macOS and Linux launch open or xdg-open with the path as a single ArgumentList
            // entry, so spaces need no quoting, while Windows lets the shell pick the handler for
            // the path itself.
            if (OperatingSystem.IsMacOS())
            {
                psi = new ProcessStartInfo("open") { UseShellExecute = false };
                psi.ArgumentList.Add(path);
            }
            else if (OperatingSystem.IsWindows())
            {
                psi = new ProcessStartInfo(path) { UseShellExecute = true };
            }
            else
            {
                psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                psi.ArgumentList.Add(path);
            }

            // Start can return null when no new process is created; disposing only releases the
            // handle and leaves the launched program running.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            // Failures are reported through the status line instead of being thrown, so callers
            // such as export treat opening as optional.
            StatusMessage = "Could not open: " + ex.Message;
        }
    }
    public bool HasTrialUsageDetail => !string.IsNullOrWhiteSpace(TrialUsageDetail);

    /// <summary>
    /// Banner and badge are hidden while the license gate is active, so the gate is the only
    /// license UI shown then.
    /// </summary>
    public bool ShouldShowTrialBanner => IsTrial && !IsLicenseGateActive;

    public bool ShouldShowLicensedBadge => IsLicensed && !IsLicenseGateActive;
    public bool ShouldShowTrialBuyNow => IsTrialEndingSoon && !IsLicenseGateActive;

    private async Task EnforceLicenseAsync()
    {
        // If the stored status is anything but Licensed, a trial is started or resumed, and
        // whatever state that call returns (possibly expired) is what gets applied.
        var ct = CancellationToken.None;
        var status = await _licenseService.GetStatusAsync(ct);
        if (status.State != LicenseState.Licensed)
        {
            status = await _licenseService.StartOrResumeTrialAsync(ct);
        }
        ApplyLicenseStatus(status);
    }

    private async Task RefreshLicenseInBackgroundAsync()
    {
        try
        {
            // Any failure in the refresh is swallowed, so a network problem leaves the previously
            // applied status in place.
            var refreshed = await _licenseService.RefreshAsync(CancellationToken.None);
            // Marshal onto the UI thread so property notifications fire there.
            var captured = refreshed;
            // The lambda captures a local copy of the refreshed status and applies it on the UI
            // thread.
            await Dispatcher.UIThread.InvokeAsync(() => { ApplyLicenseStatus(captured); });
        }
        catch
        {
            // Status update is best-effort — don't surface.
        }

        try
        {
            var initialStatus = await _licenseService.GetStatusAsync(CancellationToken.None);
            // The trial day number is 7 minus days remaining plus 1, floored at 1; 5 days
            // remaining gives day 3, and 10 remaining gives max(1, -2) = 1. Licensed and other
            // states report 0.
            var snapshot = AnonymousTelemetryService.BuildSnapshot(
                initialStatus.State == LicenseState.Trial
                    ? Math.Max(1, 7 - initialStatus.TrialDaysRemaining + 1)
                    : 0,
                initialStatus.State == LicenseState.Licensed);
            // Telemetry runs after the refresh in its own try block, so a failed refresh does not
            // stop the ping and vice versa.
            await _telemetryService.PingAsync(snapshot, CancellationToken.None);
        }
        catch
        {
            // Best effort.
        }
    }

    // ── What's new ──────────────────────────────────────────────────────────

    [RelayCommand]
    private void OpenWhatsNew() => ShowWhatsNew = true;

    [RelayCommand]
    private void OpenUpdateSettings()
    {
        // Closes the overlay before switching screens so it does not stay open over the settings
        // screen.
        ShowWhatsNew = false;
        CurrentScreen = AppScreen.Settings;
    }

    [RelayCommand]
    private void CloseWhatsNew() => ShowWhatsNew = false;


    /// <summary>Re-apply the last known license status so license UI text matches the current language.</summary>
    public void ReapplyLicenseLocalization()
    {
        // Nothing happens until a status has been applied at least once, because the texts are
        // rebuilt from the cached status.
        if (_lastLicenseStatus != null)
        {
            ApplyLicenseStatus(_lastLicenseStatus);
        }
    }


    private void ApplyLicenseStatus(LicenseStatus status)
    {
        // Caching the status here lets ReapplyLicenseLocalization rebuild all localized texts
        // later without another service call.
        _lastLicenseStatus = status;
        // Reset up front so that only the Trial branch can turn the ending-soon flag on.
        IsTrialEndingSoon = false;
        switch (status.State)
        {
            case LicenseState.Licensed:
                IsLicensed = true;
                IsTrial = false;
                IsLicenseGateActive = false;
                LicenseHeadline = L("LicHeadlineLicensed");
                LicenseSubheadline = L("LicSubLicensed");
                LicenseStatusText = status.Message ?? string.Empty;
                LicenseCustomerLabel = !string.IsNullOrWhiteSpace(status.LicenseCustomerEmail)
                    ? string.Format(L("LicActivatedFor"), status.LicenseCustomerEmail)
                    : string.Empty;
                TrialCountdownText = string.Empty;
                break;
            case LicenseState.Trial:
                IsLicensed = false;
                IsTrial = true;
                IsLicenseGateActive = false;
                LicenseHeadline = L("LicHeadlineTrial");
                LicenseSubheadline = L("LicSubTrial");
                // With 1 day left the singular text is used, with 5 the formatted "N days" text,
                // and 0 or a negative count shows the ends-today text.
                TrialCountdownText = status.TrialDaysRemaining > 0
                    ? (status.TrialDaysRemaining == 1
                        ? L("TrialDaysLeft1")
                        : string.Format(L("TrialDaysLeftN"), status.TrialDaysRemaining))
                    : L("TrialEndsToday");
                LicenseStatusText = TrialCountdownText;
                // Three or fewer days remaining counts as ending soon; 4 days does not.
                IsTrialEndingSoon = status.TrialDaysRemaining <= 3;
                LicenseCustomerLabel = string.Empty;
                break;

            case LicenseState.TrialExpired:
                IsLicensed = false;
                IsTrial = false;
                IsLicenseGateActive = true;
                LicenseHeadline = L("LicHeadlineTrialEnded");
                LicenseSubheadline = L("LicSubTrialEnded");
                LicenseStatusText = status.Message ?? string.Empty;
                TrialCountdownText = string.Empty;
                LicenseCustomerLabel = string.Empty;
                break;
            case LicenseState.Inactive:
                IsLicensed = false;
                IsTrial = false;
                IsLicenseGateActive = true;
                LicenseHeadline = L("LicHeadlineInactive");
                LicenseSubheadline = L("LicSubInactive");
                LicenseStatusText = status.Message ?? string.Empty;
                TrialCountdownText = string.Empty;
                LicenseCustomerLabel = string.Empty;
                break;
            case LicenseState.Error:
                IsLicensed = false;
                IsTrial = false;
                IsLicenseGateActive = true;
                LicenseHeadline = L("LicHeadlineUnavailable");
                // In the error state the service message replaces the subheadline, and the status
                // text is cleared.
                LicenseSubheadline = string.IsNullOrWhiteSpace(status.Message)
                    ? L("LicSubUnavailable")
                    : status.Message;
                LicenseStatusText = string.Empty;
                TrialCountdownText = string.Empty;
                LicenseCustomerLabel = string.Empty;
                break;
            default:
                IsLicensed = false;
                IsTrial = false;
                IsLicenseGateActive = true;
                LicenseHeadline = L("LicHeadlineActivate");
                LicenseSubheadline = L("LicSubActivate");
                LicenseStatusText = status.Message ?? string.Empty;
                TrialCountdownText = string.Empty;
                LicenseCustomerLabel = string.Empty;
                break;
        }

        // Usage detail is shown only for trial and expired-trial states with a positive report
        // limit; minutes are rounded, e.g. 12.6 used of 60 shows as 13 and 60.
        TrialUsageDetail = (status.State == LicenseState.Trial || status.State == LicenseState.TrialExpired)
                && status.TrialReportsLimit > 0
            ? string.Format(
                L("TrialUsageDetail"),
                status.TrialReportsUsed,
                status.TrialReportsLimit,
                (int)Math.Round(status.TrialMinutesUsed),
                (int)Math.Round(status.TrialMinuteLimit))
            : string.Empty;
        // These computed properties depend on several fields, so change notifications are raised
        // for them explicitly once all fields are set.
        OnPropertyChanged(nameof(ShouldShowTrialBanner));
        OnPropertyChanged(nameof(ShouldShowLicensedBadge));
    }

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        // The busy flag blocks a second activation or deactivation while one is still running.
        if (IsLicenseBusy)
        {
            return;
        }

        ShowLicenseError = false;
        LicenseError = string.Empty;

        // Whitespace around a pasted key is trimmed, and an empty key is rejected locally without
        // calling the service.
        var key = LicenseKeyInput.Trim();
        if (string.IsNullOrEmpty(key))
        {
            LicenseError = "Enter the license key from your purchase email.";
            ShowLicenseError = true;
            return;
        }

        IsLicenseBusy = true;
        try
        {
            // The activation label combines machine and user name, e.g. "DESKTOP-1 (sam)".
            var label = Environment.MachineName + " (" + Environment.UserName + ")";
            var result = await _licenseService.ActivateAsync(new LicenseActivationRequest(key, label), CancellationToken.None);
            if (!result.Success)
            {
                LicenseError = result.ErrorMessage ?? "Activation failed.";
                ShowLicenseError = true;
                // A refused key changes nothing on this machine, so the state the service still
                // holds is applied (a running trial stays a trial, not the result's Unlicensed).
                ApplyLicenseStatus(await _licenseService.GetStatusAsync(CancellationToken.None));
                return;
            }

            // The key field is cleared only after a successful activation, which leaves the key in
            // place for a retry after a failure.
            LicenseKeyInput = string.Empty;
            ApplyLicenseStatus(result.Status);
        }
        finally
        {
            // Cleared in finally so that an exception from the service cannot leave license
            // buttons stuck busy; the exception itself still propagates.
            IsLicenseBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeactivateLicenseAsync()
    {
        if (IsLicenseBusy)
        {
            return;
        }

        IsLicenseBusy = true;
        try
        {
            var status = await _licenseService.DeactivateAsync(CancellationToken.None);
            ApplyLicenseStatus(status);
        }
        finally
        {
            IsLicenseBusy = false;
        }
    }

    [RelayCommand]
    private void OpenPurchasePage()
    {
        OpenPath(PurchaseUrl);
    }

    [RelayCommand]
    private void OpenLicenseManager() => ShowLicenseManager = true;

    [RelayCommand]
    private void CloseLicenseManager() => ShowLicenseManager = false;

    [RelayCommand]
    private void DismissLicenseError()
    {
        ShowLicenseError = false;
        LicenseError = string.Empty;
    }


    // ── Templates ────────────────────────────────────────────────────────────

    public ObservableCollection<TemplateOptionViewModel> Templates { get; }
    public ObservableCollection<ChatTurnViewModel> ChatHistory { get; }

    /// <summary>
    /// Falls back to the "General Meeting" label when no template is selected.
    /// </summary>
    public string SelectedTemplateName
        => SelectedTemplate?.Name ?? "General Meeting";

    /// <summary>
    /// True only when a template is selected and it is not built in.
    /// </summary>
    public bool CanDeleteSelectedTemplate
        => SelectedTemplate is { IsBuiltIn: false };

    private async Task LoadTemplatesAsync()
    {
        // The store read runs off the UI thread, and only the collection update is marshalled.
        var templates = await _templateStore.LoadAllAsync(CancellationToken.None);
        // Marshal onto the UI thread before mutating the observable Templates collection.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Templates.Clear();
            foreach (var t in templates)
            {
                Templates.Add(new TemplateOptionViewModel(t));
            }

            // An existing selection is kept across reloads; only an empty selection defaults to
            // the first template.
            if (SelectedTemplate is null && Templates.Count > 0)
            {
                SelectedTemplate = Templates[0];
            }
            UpdateTemplateSelectionStates();
        });
    }

    private void UpdateTemplateSelectionStates()
    {
        // An open picker's pending choice takes precedence, so the highlight follows what the user
        // is currently choosing.
        var current = PendingTemplate ?? SelectedTemplate;
        foreach (var t in Templates)
        {
            // Ids are compared case-insensitively rather than by reference, because each reload
            // creates fresh view model instances and the stored selection may still point to an
            // old one.
            t.IsSelected = current is not null && string.Equals(t.Id, current.Id, StringComparison.OrdinalIgnoreCase);
        }
    }

    [RelayCommand]
    private void OpenTemplatePicker()
    {
        // The picker starts from the current selection, and edits go to PendingTemplate until
        // confirmed.
        PendingTemplate = SelectedTemplate;
        ShowTemplatePicker = true;
    }

    [RelayCommand]
    private void CloseTemplatePicker()
    {
        // Closing discards the pending pick, so SelectedTemplate is unchanged.
        PendingTemplate = null;
        ShowTemplatePicker = false;
    }

    [RelayCommand]
    private void PickTemplate(TemplateOptionViewModel? template)
    {
        if (template is null)
        {
            return;
        }
        PendingTemplate = template;
    }

    [RelayCommand]
    private void ConfirmTemplatePick()
    {
        var pick = PendingTemplate;
        if (pick is null)
        {
            ShowTemplatePicker = false;
            return;
        }
        SelectedTemplate = pick;
        // A template's default mini prompt only fills an empty MiniPrompt and never overwrites
        // text the user has typed.
        if (!string.IsNullOrWhiteSpace(pick.Template.Placeholder)
            && string.IsNullOrWhiteSpace(MiniPrompt))
        {
            MiniPrompt = pick.Template.Placeholder;
        }
        PendingTemplate = null;
        ShowTemplatePicker = false;
    }

    [RelayCommand]
    private void OpenCustomTemplateEditor()
    {
        CustomTemplateName = string.Empty;
        CustomTemplateDescription = string.Empty;
        CustomTemplatePrompt = string.Empty;
        ShowCustomTemplateEditor = true;
    }

    [RelayCommand]
    private void CloseCustomTemplateEditor()
    {
        ShowCustomTemplateEditor = false;
    }

    [RelayCommand]
    private async Task SaveCustomTemplateAsync()
    {
        // Missing name or prompt makes save a silent no-op, and the editor stays open.
        if (string.IsNullOrWhiteSpace(CustomTemplateName)
            || string.IsNullOrWhiteSpace(CustomTemplatePrompt))
        {
            return;
        }

        // The id is "custom-" plus the current Unix time in seconds, e.g. "custom-1700000000".
        var id = "custom-" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var template = new ReportTemplate(
            id,
            CustomTemplateName.Trim(),
            string.IsNullOrWhiteSpace(CustomTemplateDescription) ? "Custom template" : CustomTemplateDescription.Trim(),
            CustomTemplatePrompt.Trim(),
            string.Empty,
            false);

        await _templateStore.SaveAsync(template, CancellationToken.None);
        // After reload the new template is selected by id; if it is not found, the previous
        // selection remains.
        await LoadTemplatesAsync();
        ShowCustomTemplateEditor = false;
        var saved = Templates.FirstOrDefault(t => t.Id == id);
        if (saved is not null)
        {
            SelectedTemplate = saved;
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedTemplateAsync()
    {
        // Built-in templates cannot be deleted, matching CanDeleteSelectedTemplate.
        if (SelectedTemplate is null || SelectedTemplate.IsBuiltIn)
        {
            return;
        }

        var id = SelectedTemplate.Id;
        await _templateStore.DeleteAsync(id, CancellationToken.None);
        await LoadTemplatesAsync();
        // After deletion the first remaining template is selected, or null if the list is empty.
        SelectedTemplate = Templates.FirstOrDefault();
    }

    [RelayCommand]
    private Task ExportSelectedAsHtmlAsync() => ExportSelectedAsync(ReportExportFormat.Html);

    [RelayCommand]
    private Task ExportSelectedAsJsonAsync() => ExportSelectedAsync(ReportExportFormat.Json);

    [RelayCommand]
    private Task ExportSelectedAsDocxAsync() => ExportSelectedAsync(ReportExportFormat.Docx);

    [RelayCommand]
    private Task ExportSelectedAsPdfAsync() => ExportSelectedAsync(ReportExportFormat.Pdf);

    private async Task ExportSelectedAsync(ReportExportFormat format)
    {
        // Export works from the report file on disk, so a missing or deleted file stops it before
        // any service calls.
        if (string.IsNullOrWhiteSpace(SelectedReportFilePath) || !File.Exists(SelectedReportFilePath))
        {
            ExportStatusMessage = L("ExportOpenFirst");
            return;
        }

        IsExportBusy = true;
        ExportStatusMessage = $"Exporting {format}…";

        try
        {
            // The log entry with the matching report path, compared case-insensitively, supplies
            // cost figures and the transcript path; without a match the export carries no cost
            // info.
            var entries = await _reportLogStore.LoadAllAsync(CancellationToken.None);
            var entry = entries.FirstOrDefault(e =>
                !string.IsNullOrEmpty(e.ReportFilePath) &&
                string.Equals(e.ReportFilePath, SelectedReportFilePath, StringComparison.OrdinalIgnoreCase));

            // Build a minimal MeetingReport from the displayed sections so exports have content.
            var report = await BuildReportFromCurrentSelectionAsync();
            var cost = entry is null
                ? null
                : new ReportCostInfo(
                    entry.EstimatedInputTokens,
                    entry.EstimatedOutputTokens,
                    entry.EstimatedCostUsd,
                    entry.Provider,
                    entry.Model);
            // The context takes the report title, the report's own folder (falling back to
            // OutputDirectory), the transcript path and the selected template id, or "general"
            // when none is selected.
            var context = new MeetingContext(
                MeetingMode.PhysicalMeeting,
                SelectedReportTitle,
                string.Empty,
                Path.GetDirectoryName(SelectedReportFilePath) ?? OutputDirectory,
                AiProviderKind.Anthropic,
                TranscriptFilePath: entry?.TranscriptFilePath ?? string.Empty,
                TranscriptText: string.Empty,
                TemplateId: SelectedTemplate?.Id ?? "general",
                string.Empty);

            var path = await _reportFormatExporter.ExportAsync(
                context,
                report,
                cost,
                format,
                SelectedReportFilePath,
                CancellationToken.None);

            // On success the exported file is opened with the system handler; any failure lands in
            // the export status message.
            ExportStatusMessage = "Exported to " + Path.GetFileName(path);
            OpenPath(path);
        }
        catch (Exception ex)
        {
            ExportStatusMessage = L("ExportFailedPrefix") + ex.Message;
        }
        finally
        {
            // Reset in finally so the export buttons re-enable even after an error.
            IsExportBusy = false;
        }
    }

    private Task<MeetingReport> BuildReportFromCurrentSelectionAsync()
    {
        // The report is rebuilt from the displayed lists, and each action item gets placeholder
        // owner and due texts because only its text is shown.
        var actions = new List<MeetingActionItem>();
        foreach (var action in SelectedReportActions)
        {
            actions.Add(new MeetingActionItem(action, "Unassigned", "Not specified"));
        }

        // Built synchronously and wrapped in a completed task; the language is always "en".
        return Task.FromResult(new MeetingReport(
            ReportLanguage: "en",
            Summary: SelectedReportSummary,
            MainTopics: SelectedReportTopics.ToArray(),
            Decisions: SelectedReportDecisions.ToArray(),
            ActionItems: actions,
            RisksAndOpenQuestions: SelectedReportRisks.ToArray(),
            FollowUpTopics: SelectedReportFollowUps.ToArray(),
            ConfidenceNotes: SelectedReportConfidence.ToArray()));
    }

    [RelayCommand]
    private async Task CopyActionItemsAsChecklistAsync()
    {
        // With no action items, nothing is copied and only the status message changes.
        if (SelectedReportActions.Count == 0)
        {
            ExportStatusMessage = L("ExportNoActionItems");
            return;
        }

        var sb = new StringBuilder();
        foreach (var item in SelectedReportActions)
        {
            // Each item becomes a Markdown task line, e.g. "Send deck" becomes "- [ ] Send deck".
            sb.AppendLine($"- [ ] {item}");
        }

        await CopyToClipboardAsync(sb.ToString());
        ExportStatusMessage = $"{SelectedReportActions.Count} action item(s) copied as checklist.";
    }

    [RelayCommand]
    private async Task CopyAsSlackSummaryAsync()
    {
        var sb = new StringBuilder();
        // The title is always written, bolded with single asterisks; summary, decisions and
        // actions are added only when non-empty, each followed by a blank line except the last
        // section.
        sb.AppendLine($"*{SelectedReportTitle}*");
        sb.AppendLine();

        if (!string.IsNullOrWhiteSpace(SelectedReportSummary))
        {
            sb.AppendLine(SelectedReportSummary);
            sb.AppendLine();
        }

        if (SelectedReportDecisions.Count > 0)
        {
            sb.AppendLine("*Decisions*");
            foreach (var item in SelectedReportDecisions)
            {
                sb.AppendLine($"• {item}");
            }
            sb.AppendLine();
        }

        if (SelectedReportActions.Count > 0)
        {
            sb.AppendLine("*Action items*");
            foreach (var item in SelectedReportActions)
            {
                sb.AppendLine($"• {item}");
            }
        }

        await CopyToClipboardAsync(sb.ToString());
        ExportStatusMessage = L("ExportSlackCopied");
    }

    private static async Task CopyToClipboardAsync(string text)
    {
        // The clipboard is reached through the classic desktop main window; under any other
        // lifetime, or with no window, nothing is copied.
        var topLevel = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        var clipboard = topLevel?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    [RelayCommand]
    private void OpenTranscriptChat()
    {
        // Opening the chat always starts a fresh conversation with no previous turns or error.
        ChatHistory.Clear();
        ChatError = string.Empty;
        ShowTranscriptChat = true;
    }

    [RelayCommand]
    private void CloseTranscriptChat()
    {
        ShowTranscriptChat = false;
    }

    [RelayCommand]
    private async Task DraftFollowUpEmailAsync()
    {
        // Opens a fresh chat panel only if it is not already visible, so an ongoing conversation
        // keeps its history.
        if (!ShowTranscriptChat)
        {
            ChatHistory.Clear();
            ChatError = string.Empty;
            ShowTranscriptChat = true;
        }
        var reply = await RunChatTurnAsync(FollowUpEmailPrompt);
        // The reply is copied only when one came back; RunChatTurnAsync returns null when busy,
        // when the API key is missing or on failure.
        if (!string.IsNullOrWhiteSpace(reply))
        {
            await CopyToClipboardAsync(reply);
            ExportStatusMessage = L("FollowUpEmailCopied");
        }
    }

    [RelayCommand]
    private async Task IdentifySpeakersAsync()
    {
        if (!ShowTranscriptChat)
        {
            ChatHistory.Clear();
            ChatError = string.Empty;
            ShowTranscriptChat = true;
        }
        await RunChatTurnAsync(IdentifySpeakersPrompt);
    }

    [RelayCommand]
    private async Task SendChatAsync()
    {
        var question = ChatInput?.Trim();
        // Empty input or a chat already in progress is ignored without clearing the input.
        if (string.IsNullOrEmpty(question) || IsChatBusy)
        {
            return;
        }
        // The input is cleared before the request is awaited, so the box is ready for the next
        // question.
        ChatInput = string.Empty;
        await RunChatTurnAsync(question);
    }

    private async Task<string?> RunChatTurnAsync(string question)
    {
        if (IsChatBusy)
        {
            return null;
        }

        ChatError = string.Empty;
        IsChatBusy = true;
        var userTurn = new ChatTurnViewModel("user", question);
        // The user turn is shown immediately; it stays in the history even if the request later
        // fails.
        ChatHistory.Add(userTurn);

        try
        {
            var entries = await _reportLogStore.LoadAllAsync(CancellationToken.None);
            var entry = entries.FirstOrDefault(e =>
                !string.IsNullOrEmpty(e.ReportFilePath) &&
                string.Equals(e.ReportFilePath, SelectedReportFilePath, StringComparison.OrdinalIgnoreCase));
            var transcript = string.Empty;
            // The transcript file from the matching log entry is preferred; otherwise the report
            // summary is sent with a prefix, and if both are missing an empty transcript is sent.
            if (entry is not null && !string.IsNullOrEmpty(entry.TranscriptFilePath) && File.Exists(entry.TranscriptFilePath))
            {
                transcript = await File.ReadAllTextAsync(entry.TranscriptFilePath);
            }
            else if (!string.IsNullOrEmpty(SelectedReportSummary))
            {
                transcript = "Report summary: " + SelectedReportSummary;
            }

            var providerKind = (AiProviderKind)SelectedProvider.Value;
            var apiKey = await _secretVault.GetSecretAsync(BuildSecretName(providerKind), CancellationToken.None);
            // Without a stored key for the selected provider, the turn ends with an error and no
            // service call.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                ChatError = $"No API key configured for {providerKind}.";
                return null;
            }

            // The current question is left out of the history because the request carries it
            // separately; after two full exchanges, the history holds four turns plus the new
            // question.
            var history = ChatHistory
                .Where(t => !ReferenceEquals(t, userTurn))
                .Select(t => new TranscriptChatTurn(t.Role, t.Content))
                .ToArray();

            var request = new TranscriptChatRequest(transcript, history, question, providerKind, apiKey);
            var answer = await _transcriptChatService.AskAsync(request, CancellationToken.None);
            ChatHistory.Add(new ChatTurnViewModel("assistant", answer));
            return answer;
        }
        catch (Exception ex)
        {
            ChatError = "Chat failed: " + ex.Message;
            return null;
        }
        finally
        {
            // Cleared in finally so chat input works again after errors or early returns.
            IsChatBusy = false;
        }
    }
}
