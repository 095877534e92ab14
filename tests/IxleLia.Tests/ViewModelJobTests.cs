/*
 * The jobs that need no outside server, one test each, driven through the commands and properties
 * the main window binds on the view model that DesktopAppComposition builds (AppHarness); then the
 * rules those jobs rest on. Reports are seeded as the program writes them: MarkdownReportExporter
 * into the view model's output folder and a cost-log entry through the composed log store.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using IxleLia.App.Localization;
using IxleLia.App.Views;
using IxleLia.Domain.Meetings;
using IxleLia.Domain.Reports;
using IxleLia.Infrastructure.Reports;

namespace IxleLia.Tests;

/// <summary>
/// Headless Avalonia tests that drive the composed desktop view model through its commands and
/// bound properties, then check the view model, files on disk or the composed stores. Several tests
/// start AppHarness twice on one home folder, disposing the first inside a using block after
/// SettleAsync, so the second start shows what survived a restart. Report tests seed a transcript,
/// a Markdown report and a cost-log entry with WriteReportAsync, then start again so the view model
/// loads them as after real runs. The playback test finds the app's aplay children through /proc,
/// and the clipboard test swaps Application's private lifetime field. Being in
/// EnvironmentCollection, these tests do not run in parallel with others in that collection, which
/// matters because they change process-wide state such as ALSA_CONFIG_PATH and
/// LocalizationManager.Instance.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public class ViewModelJobTests
{
    /// <summary>
    /// Expected GetTranscriptionMethodLabel text while cloud transcription is off; CloudLabel is
    /// expected once it is on.
    /// </summary>
    private const string LocalLabel = "Transcribing locally with Whisper...";
    private const string CloudLabel = "Transcribing with OpenAI Whisper API...";

    [AvaloniaFact]
    public async Task ApiKeys_AreSavedRevealedAndRemovedPerProvider_AndTheMainKeyBoxComesBackNextStart()
    {
        // Kept outside the using block so the second harness can reopen the same folder after the
        // first is disposed.
        string home;
        using (var app = await AppHarness.StartAsync())
        {
            var vm = app.ViewModel;
            home = app.Home;
            await vm.ShowSettingsCommand.ExecuteAsync(null);
            // Padded with spaces and a newline on purpose: the assertion below expects "sk-open",
            // so saving trims the key.
            vm.OpenAiKeyInput = "  sk-open\n";
            await vm.SaveOpenAiKeyCommand.ExecuteAsync(null);
            vm.ClaudeKeyInput = "sk-claude";
            await vm.SaveClaudeKeyCommand.ExecuteAsync(null);
            // Only Claude's visibility is toggled, and the tuple checks that reveal state is kept
            // per provider, with OpenAI still hidden.
            vm.ToggleClaudeKeyVisibilityInSettingsCommand.Execute(null);
            Assert.Equal((true, false), (vm.IsClaudeKeyRevealedInSettings, vm.IsOpenAiKeyRevealedInSettings));
            // OpenAI is the selected provider, so its saved key fills the main screen and hides the box.
            Assert.Equal(("sk-open", "sk-open", false), (vm.OpenAiKeyInput, vm.ApiKey, vm.IsApiKeyInputVisibleOnMain));

            await vm.RemoveClaudeKeyCommand.ExecuteAsync(null);
            Assert.False(vm.HasStoredClaudeKey);
            // Reads the vault directly, so the check covers the stored secret and not just the
            // view model's flag.
            Assert.Null(await app.Services.SecretVault.GetSecretAsync("provider-Anthropic"));

            await vm.ShowHomeCommand.ExecuteAsync(null);
            // Index 2 is the Google provider, as the restart assertion in the next test shows; it
            // has no key yet, so the main box reappears empty, and the wait is needed because that
            // update does not land synchronously.
            vm.SelectProviderCommand.Execute(vm.Providers[2]);
            await app.WaitUntilAsync(() => vm.IsApiKeyInputVisibleOnMain && vm.ApiKey == "");
            // No save command runs for this key; the restart below still expects it stored, and
            // SettleAsync gives pending background writes time before the harness is disposed.
            vm.ApiKey = "g-key";
            await vm.ShowReportsCommand.ExecuteAsync(null);
            await app.SettleAsync();
        }

        // The main key box is expected hidden here because the selected Google provider now has a
        // stored key.
        using var next = await AppHarness.StartAsync(home: home);
        Assert.Equal(("g-key", true, true, false),
            (next.ViewModel.ApiKey, next.ViewModel.HasStoredGeminiKey, next.ViewModel.HasStoredOpenAiKey, next.ViewModel.IsApiKeyInputVisibleOnMain));
    }

    [AvaloniaFact]
    public async Task MeetingSetup_IsSavedAndRestoredOnTheNextStart()
    {
        string home;
        using (var app = await AppHarness.StartAsync())
        {
            var vm = app.ViewModel;
            home = app.Home;
            // Index 1 of the meeting modes is restored as PhysicalMeeting, per the assertion after
            // the restart.
            await vm.SelectMeetingModeCommand.ExecuteAsync(vm.MeetingModes[1]);
            vm.SelectProviderCommand.Execute(vm.Providers[1]);
            // A model is chosen for the Anthropic provider before switching away, so the end of
            // the test can check it was remembered per provider.
            vm.SelectedModel = vm.ModelOptions.Single(m => m.Id == "claude-opus-4-8");
            vm.SelectProviderCommand.Execute(vm.Providers[2]);
            vm.SelectedModel = vm.ModelOptions.Single(m => m.IsCustom);
            // Padded id; the restart expects "gemini-lab-1", so the custom model id is trimmed
            // when saved or restored.
            vm.CustomModelId = " gemini-lab-1 ";
            vm.SelectedReportLanguage = vm.ReportLanguages.Single(l => Equals(l.Value, "de"));
            await vm.ShowSettingsCommand.ExecuteAsync(null);
            await app.SettleAsync();
        }

        using var next = await AppHarness.StartAsync(home: home);
        var v = next.ViewModel;
        Assert.Equal((MeetingMode.PhysicalMeeting, AiProviderKind.Google, "de"),
            ((MeetingMode)v.SelectedMeetingMode.Value, (AiProviderKind)v.SelectedProvider.Value, (string)v.SelectedReportLanguage.Value));
        Assert.Equal((true, "gemini-lab-1"), (v.IsCustomModelSelected, v.CustomModelId));
        // Switching back to the second provider after the restart should bring back the model
        // picked for it, not the Google custom one.
        v.SelectProviderCommand.Execute(v.Providers[1]);
        Assert.Equal("claude-opus-4-8", v.SelectedModel.Id);
    }

    [AvaloniaFact]
    public async Task Reports_AreListed_SearchedByTitleThenContents_AndShowTheirSections()
    {
        using var app = await StartWithReportsAsync();
        var vm = app.ViewModel;
        await vm.ShowReportsCommand.ExecuteAsync(null);
        // Sorted before comparing, so the test does not depend on the order the list is built in.
        Assert.Equal(new[] { "Budget review", "Daily standup" }, vm.Reports.Select(r => r.Title).Order());
        Assert.Equal(new[] { "budget", "standup" }, vm.ReportLog.Select(e => e.Id).Order());

        // Upper case with surrounding spaces still matches "Budget review", so the search is
        // trimmed and case-insensitive.
        vm.ReportSearch = " BUDGET ";
        Assert.Equal("Budget review", Assert.Single(vm.Reports).Title);
        // Neither title contains this word, so a match proves the search falls back to report
        // contents.
        vm.ReportSearch = "kangaroo"; // in the standup's transcript only
        Assert.Equal("Daily standup", Assert.Single(vm.Reports).Title);
        vm.ReportSearch = "vendor lock-in"; // in the budget report's risks only
        Assert.Equal("Budget review", Assert.Single(vm.Reports).Title);
        vm.ReportSearch = "";

        vm.SelectReportDetailCommand.Execute(vm.Reports.Single(r => r.Title == "Daily standup"));
        Assert.True(vm.HasSelectedReport);
        // The provider line combines the provider name and model that WriteReportAsync passed in
        // its cost info.
        Assert.Equal(("Daily standup summary.", "OpenAI (gpt-5.4-mini)"), (vm.SelectedReportSummary, vm.SelectedReportProvider));
        AssertSections(vm, "Running late on QA");
    }

    [AvaloniaFact]
    public async Task Reports_AreRenamed_AndReportsRecordingsAndCostEntriesAreDeletedOnlyOnConfirm()
    {
        using var app = await StartWithReportsAsync();
        var vm = app.ViewModel;
        await vm.ShowReportsCommand.ExecuteAsync(null);
        var standup = vm.Reports.Single(r => r.Title == "Daily standup");
        vm.SelectReportDetailCommand.Execute(standup);
        // Renaming applies to the report selected just before, so selection must come first.
        vm.BeginRenameReportCommand.Execute(null);
        vm.RenameReportInput = " Weekly sync ";
        await vm.SaveRenameReportCommand.ExecuteAsync(null);
        // The rename rewrites the report's first heading on disk, not just the list entry.
        Assert.StartsWith("# Weekly sync" + Environment.NewLine, File.ReadAllText(standup.FilePath));
        Assert.Equal("Weekly sync", vm.Reports.Single(r => r.FilePath == standup.FilePath).Title);
        // The cost-log entry keyed "standup" takes the new title too, so the rename reaches the
        // log store as well.
        Assert.Equal("Weekly sync", vm.ReportLog.Single(e => e.Id == "standup").Topic);

        // A one-second recording dropped into the output folder; the reports page is reopened next
        // so the recordings list picks it up.
        var recording = WriteWav(Path.Combine(vm.OutputDirectory, "call.wav"), 1);
        await vm.ShowReportsCommand.ExecuteAsync(null);
        foreach (var path in new[] { standup.FilePath, recording })
        {
            // Each path is deleted twice: first cancelled, which must leave the file, then
            // confirmed, which must remove it.
            vm.DeleteFileCommand.Execute(path);
            vm.CancelDeleteCommand.Execute(null);
            Assert.True(File.Exists(path));
            vm.DeleteFileCommand.Execute(path);
            Assert.True(vm.ShowDeleteConfirm);
            vm.ConfirmDeleteCommand.Execute(null);
            Assert.False(File.Exists(path));
        }
        // Deleting the report also removed the transcript beside it, named with the same base
        // name.
        Assert.False(File.Exists(Path.ChangeExtension(standup.FilePath, ".transcript.txt")));
        // With the standup, the only recording and the selected report gone, one report remains
        // and both flags fall to false.
        Assert.Equal(("Budget review", false, false), (Assert.Single(vm.Reports).Title, vm.HasAudioRecordings, vm.HasSelectedReport));

        // The cost-log entry is addressed by its id, the baseName WriteReportAsync gave it.
        vm.DeleteCostLogEntryCommand.Execute("budget");
        vm.CancelCostLogDeleteCommand.Execute(null);
        Assert.Equal(2, vm.ReportLog.Count);
        vm.DeleteCostLogEntryCommand.Execute("budget");
        Assert.Equal((true, "Budget review"), (vm.ShowCostLogDeleteConfirm, vm.PendingCostLogDeleteTopic));
        await vm.ConfirmCostLogDeleteCommand.ExecuteAsync(null);
        Assert.Equal("standup", Assert.Single(vm.ReportLog).Id);
        // Reloading from the store checks that the confirmed delete was persisted, not only
        // removed from the view model.
        Assert.Equal("standup", Assert.Single(await app.Services.ReportLogStore.LoadAllAsync()).Id);
    }

    [AvaloniaFact]
    public async Task Recording_Plays_Pauses_ChangesSpeed_AndStops()
    {
        // Saved so the finally block can put the process-wide variable back for the other tests.
        var savedAlsa = Environment.GetEnvironmentVariable("ALSA_CONFIG_PATH");
        // Points ALSA at the repository's stubs/asound.conf for the aplay processes this test
        // starts.
        Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(RepoRoot(), "stubs", "asound.conf"));
        try
        {
            using var app = await AppHarness.StartAsync();
            var vm = app.ViewModel;
            // Five seconds of audio gives the 0:05 total checked below and leaves time for the
            // pause, resume and rate steps.
            WriteWav(Path.Combine(vm.OutputDirectory, "call.wav"), 5);
            await vm.ShowReportsCommand.ExecuteAsync(null);

            vm.PlayRecordingCommand.Execute(Assert.Single(vm.AudioRecordings));
            Assert.Equal((true, "0:05"), (vm.IsPlayingAudio, vm.AudioTotalText));
            // Exactly one aplay child is expected; it is kept so its /proc state and exit can be
            // watched.
            var player = Assert.Single(Players());

            vm.TogglePausePlaybackCommand.Execute(null);
            Assert.True(vm.IsPaused);
            // In /proc stat, state T means stopped, so pausing is expected to stop the aplay
            // process and resuming to let it run again.
            await app.WaitUntilAsync(() => State(player) == 'T');
            vm.TogglePausePlaybackCommand.Execute(null);
            Assert.False(vm.IsPaused);
            await app.WaitUntilAsync(() => State(player) != 'T');

            // One cycle moves the rate to 1.5; playback goes on, but the old aplay process exits
            // and a single replacement takes its place.
            vm.CyclePlaybackRateCommand.Execute(null);
            Assert.Equal((1.5, "1.5×", true), (vm.PlaybackRate, vm.PlaybackRateText, vm.IsPlayingAudio));
            await app.WaitUntilAsync(() => player.HasExited && Players().Count == 1);

            // Stopping resets elapsed time to 0:00, and every aplay child is expected to be gone.
            vm.StopAudioPlaybackCommand.Execute(null);
            Assert.Equal((false, "0:00"), (vm.IsPlayingAudio, vm.AudioElapsedText));
            await app.WaitUntilAsync(() => Players().Count == 0);

            // Played again and left to run out; after about five seconds playback ends by itself
            // and the elapsed text resets.
            vm.PlayRecordingCommand.Execute(Assert.Single(vm.AudioRecordings));
            Assert.True(vm.IsPlayingAudio);
            await app.WaitUntilAsync(() => !vm.IsPlayingAudio && vm.AudioElapsedText == "0:00");
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", savedAlsa);
        }
    }

    [AvaloniaFact]
    public async Task Templates_ArePicked_CreatedAndDeleted()
    {
        using var app = await AppHarness.StartAsync();
        var vm = app.ViewModel;
        // The template selected at start, which deletion of a custom template should fall back to
        // later.
        var first = vm.SelectedTemplate!.Id;
        vm.OpenTemplatePickerCommand.Execute(null);
        // Picking inside the picker only marks a choice; the selection stays the same until the
        // pick is confirmed.
        vm.PickTemplateCommand.Execute(vm.Templates[2]);
        Assert.Equal(first, vm.SelectedTemplate!.Id);
        vm.ConfirmTemplatePickCommand.Execute(null);
        // Confirming applies the pick and closes the picker; the built-in third template cannot be
        // deleted.
        Assert.Equal((vm.Templates[2].Id, false, false), (vm.SelectedTemplate!.Id, vm.ShowTemplatePicker, vm.CanDeleteSelectedTemplate));

        vm.OpenCustomTemplateEditorCommand.Execute(null);
        vm.CustomTemplateName = "Retro";
        vm.CustomTemplatePrompt = "List what went well and what to change.";
        await vm.SaveCustomTemplateCommand.ExecuteAsync(null);
        // A saved custom template becomes the selection, can be deleted, and closes the editor.
        Assert.Equal(("Retro", true, false), (vm.SelectedTemplateName, vm.CanDeleteSelectedTemplate, vm.ShowCustomTemplateEditor));

        await vm.DeleteSelectedTemplateCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.Templates, t => t.Name == "Retro");
        Assert.DoesNotContain(await app.Services.TemplateStore.LoadAllAsync(CancellationToken.None), t => t.DisplayName == "Retro");
        // After deleting the selected custom template, the selection returns to the one selected
        // at start.
        Assert.Equal(first, vm.SelectedTemplate!.Id);

        // A custom-templates file that cannot be read is not rewritten (and so erased) by a save.
        var file = Path.Combine(app.Home, ".config", "IxleLia", "templates", "custom-templates.json");
        // A truncated JSON array, so loading the existing file fails.
        const string unreadable = "[{\"id\": \"custom-1\", \"displayName\": \"Retro\",";
        File.WriteAllText(file, unreadable);
        vm.OpenCustomTemplateEditorCommand.Execute(null);
        vm.CustomTemplateName = "Planning";
        vm.CustomTemplatePrompt = "List the goals.";
        // The save surfaces the parse error instead of writing a new list, and the next line
        // checks the file is unchanged.
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => vm.SaveCustomTemplateCommand.ExecuteAsync(null));
        Assert.Equal(unreadable, File.ReadAllText(file));
    }

    [AvaloniaFact]
    public async Task SelectedReport_IsExportedAsHtmlJsonDocxAndPdf_BesideIt()
    {
        using var app = await StartWithReportsAsync();
        var vm = app.ViewModel;
        await vm.ShowReportsCommand.ExecuteAsync(null);
        var report = vm.Reports.Single(r => r.Title == "Daily standup").FilePath;
        vm.SelectReportDetailCommand.Execute(vm.Reports.Single(r => r.FilePath == report));

        await vm.ExportSelectedAsHtmlCommand.ExecuteAsync(null);
        await vm.ExportSelectedAsJsonCommand.ExecuteAsync(null);
        await vm.ExportSelectedAsDocxCommand.ExecuteAsync(null);
        // Each export writes a file next to the report; the status message reflects the last one,
        // the PDF.
        await vm.ExportSelectedAsPdfCommand.ExecuteAsync(null);

        Assert.Equal("Exported to standup.pdf", vm.ExportStatusMessage);
        // Each exported file shares the report's base name with the new extension and must not be
        // empty.
        Assert.All(new[] { ".html", ".json", ".docx", ".pdf" },
            ext => Assert.True(new FileInfo(Path.ChangeExtension(report, ext)).Length > 0, ext));
        Assert.Contains("Ship Friday", File.ReadAllText(Path.ChangeExtension(report, ".html")));
    }

    [AvaloniaFact]
    public async Task ActionItems_AreCopiedAsAChecklist_AndTheReportAsASlackSummary()
    {
        using var app = await StartWithReportsAsync();
        var vm = app.ViewModel;
        // The copy goes through the desktop lifetime's main window, which the headless session lacks:
        // give it one for this test (the setter refuses once the application is running).
        var lifetime = typeof(Avalonia.Application).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(IApplicationLifetime));
        // Saved so the finally block puts the headless session's own lifetime back for later
        // tests.
        var previous = lifetime.GetValue(Avalonia.Application.Current);
        var window = new MainWindow { DataContext = vm };
        lifetime.SetValue(Avalonia.Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        try
        {
            await vm.ShowReportsCommand.ExecuteAsync(null);
            vm.SelectReportDetailCommand.Execute(vm.Reports.Single(r => r.Title == "Daily standup"));
            const string action = "Update changelog | Owner: Ana | Due: Friday";

            await vm.CopyActionItemsAsChecklistCommand.ExecuteAsync(null);
            // Each action item becomes one unchecked Markdown task line: its text, then Owner and
            // Due separated by " | ".
            Assert.Equal($"- [ ] {action}{Environment.NewLine}", await window.Clipboard!.GetTextAsync());

            await vm.CopyAsSlackSummaryCommand.ExecuteAsync(null);
            var n = Environment.NewLine;
            // Slack format: bold title, summary, then bold Decisions and Action items headings
            // with bullet lines, separated by blank lines.
            Assert.Equal($"*Daily standup*{n}{n}Daily standup summary.{n}{n}*Decisions*{n}• Ship Friday{n}{n}*Action items*{n}• {action}{n}",
                await window.Clipboard.GetTextAsync());
        }
        finally
        {
            lifetime.SetValue(Avalonia.Application.Current, previous);
        }
    }

    [AvaloniaFact]
    public async Task UiLanguage_ArabicRunsRightToLeft_AndDisabledLanguagesLeaveThePickers()
    {
        string home;
        try
        {
            using (var app = await AppHarness.StartAsync())
            {
                var vm = app.ViewModel;
                home = app.Home;
                var window = new MainWindow { DataContext = vm };
                // Six interface languages are offered at start; turning one off later removes it
                // from the available list but not from this one.
                Assert.Equal(6, vm.Languages.Count);
                vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "ar");
                // The window's flow direction follows the selected language, right to left for
                // Arabic.
                Assert.Equal(FlowDirection.RightToLeft, window.FlowDirection);

                // Turning off the language in use puts the interface back in English.
                vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "de");
                Assert.Equal(FlowDirection.LeftToRight, window.FlowDirection);
                // "de" is the language in use, so turning it off must switch the interface and the
                // localization manager to English.
                vm.LanguageToggles.Single(t => t.Language.Code == "de").IsEnabled = false;
                Assert.Equal(("en", "en"), (vm.SelectedLanguage.Code, LocalizationManager.Instance.CurrentLanguageCode));
                Assert.DoesNotContain(vm.AvailableLanguages, l => l.Code == "de");
                // Disabled languages disappear from the report-language choices as well as the
                // interface picker.
                Assert.DoesNotContain(vm.ReportLanguages, o => Equals(o.Value, "de"));

                var english = vm.LanguageToggles.Single(t => t.Language.Code == "en");
                english.IsEnabled = false;
                // English is expected to refuse being disabled, so there is always a language to
                // fall back to.
                Assert.True(english.IsEnabled);

                // Arabic is selected last so the restart can show it and the disabled German both
                // persisted.
                vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "ar");
                await app.SettleAsync();
            }

            // The manager is process-wide; resetting it first means the right-to-left result after
            // restart comes from restored settings, not left-over state.
            LocalizationManager.Instance.SetCulture("en");
            using var next = await AppHarness.StartAsync(home: home);
            Assert.Equal(("ar", FlowDirection.RightToLeft), (next.ViewModel.SelectedLanguage.Code, LocalizationManager.Instance.FlowDirection));
            Assert.DoesNotContain(next.ViewModel.AvailableLanguages, l => l.Code == "de");
        }
        finally
        {
            // Resets the shared localization state even if an assertion failed, so other tests
            // start in English.
            LocalizationManager.Instance.SetCulture("en");
        }
    }

    [AvaloniaFact]
    public async Task TranscriptionSettings_AreSaved_AndTheCloudChoiceReachesTheTranscriptionService()
    {
        string home;
        using (var app = await AppHarness.StartAsync())
        {
            var vm = app.ViewModel;
            home = app.Home;
            // The service is configured with an OpenAI key, yet still reports local transcription
            // until cloud transcription is enabled.
            app.Services.TranscriptionService.Configure(AiProviderKind.OpenAI, "sk-test");
            Assert.Equal(LocalLabel, app.Services.TranscriptionService.GetTranscriptionMethodLabel());
            vm.SelectedTranscriptionAccuracy = vm.TranscriptionAccuracies.Single(a => Equals(a.Value, "High"));
            vm.CloudTranscriptionEnabled = true;
            // Turning cloud transcription on changes both the view model's local-audio flag and
            // the service's label right away.
            Assert.Equal((false, CloudLabel), (vm.AudioStaysLocal, app.Services.TranscriptionService.GetTranscriptionMethodLabel()));
            await app.SettleAsync();
        }

        using var next = await AppHarness.StartAsync(home: home);
        // The new harness has its own service, so it is configured again before its label is read.
        next.Services.TranscriptionService.Configure(AiProviderKind.OpenAI, "sk-test");
        Assert.Equal(("High", true, CloudLabel),
            ((string)next.ViewModel.SelectedTranscriptionAccuracy.Value, next.ViewModel.CloudTranscriptionEnabled,
             next.Services.TranscriptionService.GetTranscriptionMethodLabel()));
    }

    [AvaloniaFact]
    public async Task AnEmptyMeetingTitle_IsRefusedWithAMessage_ThatTypingClears()
    {
        using var app = await AppHarness.StartAsync();
        var vm = app.ViewModel;
        // Whitespace only, so the title counts as empty and recording must not start.
        vm.Topic = "   ";
        await vm.StartRecordingCommand.ExecuteAsync(null);
        // The message comes from the localized resource "ValMeetingTitle".
        Assert.Equal((LocalizationManager.Instance["ValMeetingTitle"], true, false), (vm.ValidationMessage, vm.HasValidation, vm.IsRecording));
        vm.Topic = "Standup";
        // Any non-empty title clears the validation state without another start attempt.
        Assert.False(vm.HasValidation);
    }

    // ── Rules the jobs rest on ────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task ReportsWrittenInOtherLanguages_ShowTheSameSections()
    {
        using var app = await AppHarness.StartAsync();
        var vm = app.ViewModel;
        // Each pass writes a report in that language, named after the language code, and opens it
        // in the detail view.
        foreach (var language in new[] { "tr", "de", "es" })
        {
            var path = await WriteReportAsync(app, language, "Report " + language, "text", "risk", language);
            await vm.ShowReportsCommand.ExecuteAsync(null);
            vm.SelectReportDetailCommand.Execute(vm.Reports.Single(r => r.FilePath == path));
            Assert.Equal("Report " + language + " summary.", vm.SelectedReportSummary);
            Assert.Single(vm.SelectedReportActions);
            // Sections are read the same way whatever the report language, so the fixed section
            // contents still come back.
            AssertSections(vm, "risk");
        }
    }

    [AvaloniaFact]
    public async Task SettingsChangedInQuickSuccession_AreAllSaved()
    {
        using var app = await AppHarness.StartAsync();
        var vm = app.ViewModel;
        for (var round = 1; round <= 4; round++)
        {
            // Accuracy cycles through indexes 1, 2, 0, 1 while cloud alternates on and off, so
            // every round changes both settings.
            vm.SelectedTranscriptionAccuracy = vm.TranscriptionAccuracies[round % 3];
            vm.CloudTranscriptionEnabled = round % 2 == 1;
            // Only 100 ms between changes, so writes overlap; each round still expects the latest
            // pair saved.
            await app.SettleAsync(100);
            var saved = await app.Services.SettingsStore.LoadAsync();
            // Reloading from the store checks both values against what the view model now shows.
            Assert.Equal((vm.SelectedTranscriptionAccuracy.Value, vm.CloudTranscriptionEnabled), (saved!.TranscriptionAccuracy, saved.CloudTranscriptionEnabled));
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static void AssertSections(IxleLia.App.ViewModels.MainWindowViewModel vm, string risk)
    {
        // These lists match exactly what WriteReportAsync writes; only the risk differs from
        // report to report.
        Assert.Equal(new[] { "Release" }, vm.SelectedReportTopics);
        Assert.Equal(new[] { "Ship Friday" }, vm.SelectedReportDecisions);
        Assert.Equal(new[] { risk }, vm.SelectedReportRisks);
        Assert.Equal(new[] { "Demo next week" }, vm.SelectedReportFollowUps);
        Assert.Equal(new[] { "Clear audio" }, vm.SelectedReportConfidence);
    }

    /// <summary>Starts once to write two reports and their cost-log entries, then starts again on that home.</summary>
    private static async Task<AppHarness> StartWithReportsAsync()
    {
        // The seed harness is disposed before the second start, so the second view model reads the
        // reports and log from disk.
        string home;
        using (var seed = await AppHarness.StartAsync())
        {
            home = seed.Home;
            await WriteReportAsync(seed, "standup", "Daily standup", "We saw a kangaroo.", "Running late on QA");
            await WriteReportAsync(seed, "budget", "Budget review", "Costs were discussed.", "vendor lock-in");
        }

        return await AppHarness.StartAsync(home: home);
    }

    /// <summary>Writes a transcript, its report and a log entry as a finished run leaves them.</summary>
    private static async Task<string> WriteReportAsync(AppHarness app, string baseName, string topic, string transcript, string risk, string language = "en")
    {
        // Written into the view model's output folder so the reports page lists it.
        var directory = app.ViewModel.OutputDirectory;
        var transcriptPath = Path.Combine(directory, baseName + ".transcript.txt");
        await File.WriteAllTextAsync(transcriptPath, transcript);
        // The context carries the transcript path and text the exporter needs for the report it
        // writes.
        var context = new MeetingContext(MeetingMode.OnlineMeeting, topic, "", directory, AiProviderKind.OpenAI, transcriptPath, transcript);
        // The report's language comes first; summary, sections and one action item are fixed so
        // AssertSections can check them.
        var report = new MeetingReport(language, topic + " summary.", ["Release"], ["Ship Friday"],
            [new MeetingActionItem("Update changelog", "Ana", "Friday")], [risk], ["Demo next week"], ["Clear audio"]);
        // Provider and model here are what the detail view shows as "OpenAI (gpt-5.4-mini)".
        var cost = new ReportCostInfo(1000, 200, 0.0123, "OpenAI", "gpt-5.4-mini");
        var path = await new MarkdownReportExporter().ExportAsync(context, report, cost, CancellationToken.None);
        // The entry id is baseName, which the tests use to find and delete log entries, and its
        // report path is the exporter's result.
        await app.Services.ReportLogStore.AppendAsync(new ReportLogEntry(baseName, DateTimeOffset.Now, topic, "OnlineMeeting",
            "OpenAI", "gpt-5.4-mini", path, "", transcriptPath, 1, transcript.Length, 1000, 200, 0.0123, "Success"));
        return path;
    }

    /// <summary>A 16 kHz mono 16-bit WAV of a 440 Hz tone.</summary>
    private static string WriteWav(string path, int seconds)
    {
        const int rate = 16000;
        // One 16-bit sample per tick: at 16000 Hz, five seconds gives 80000 samples, or 160000
        // data bytes.
        var samples = rate * seconds;
        using var writer = new BinaryWriter(File.Create(path));
        // A u8 literal is written as raw bytes, with none of the length prefix BinaryWriter adds
        // to strings.
        writer.Write("RIFF"u8);
        // RIFF size is the 36 header bytes after this field plus the data; one second gives 36 +
        // 32000 = 32036.
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        // Fmt chunk of 16 bytes: format 1 (PCM), one channel, the sample rate, byte rate rate * 2,
        // block align 2 and 16 bits.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
        {
            // A sine at 440 Hz with amplitude 8000, well within the 16-bit range of 32767.
            writer.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / rate)));
        }

        return path;
    }

    private static string RepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until the folder holding IxleLia.sln, the base for the
        // stub ALSA config path.
        while (!File.Exists(Path.Combine(directory.FullName, "IxleLia.sln")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }

    /// <summary>The aplay processes this test process started.</summary>
    private static List<Process> Players() => Process.GetProcessesByName("aplay")
        .Where(p => !p.HasExited && Stat(p)[3] == Environment.ProcessId.ToString()).ToList();

    /// <summary>
    /// The third field of /proc/&lt;pid&gt;/stat is the one-letter process state, such as T for
    /// stopped.
    /// </summary>
    private static char State(Process process) => Stat(process)[2][0];

    /// <summary>
    /// Splits /proc/&lt;pid&gt;/stat on spaces; the fourth field, the parent pid, is how Players
    /// keeps only this test process's aplay children.
    /// </summary>
    private static string[] Stat(Process process)
    {
        try
        {
            return File.ReadAllText($"/proc/{process.Id}/stat").Split(' ');
        }
        catch (IOException)
        {
            // If the process vanished before its stat could be read, it reads as state X with no
            // parent, so it is not counted as a player.
            return ["", "", "X", ""];
        }
    }
}
