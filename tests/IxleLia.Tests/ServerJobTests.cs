/*
 * One test per job that needs a server or the recording device, driven through the view model as
 * the window drives it, against the test's own loopback server (Answers) and, for recording, a
 * helper script the test writes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using IxleLia.App.Localization;
using IxleLia.Domain.Licensing;
using IxleLia.Domain.Meetings;
using IxleLia.Infrastructure;

namespace IxleLia.Tests;

/// <summary>
/// Shares the environment collection so these tests never run alongside others that change
/// environment variables or the helper path.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public class ServerJobTests
{
    [AvaloniaFact]
    public async Task Licence_EmptyKeyIsRefusedHere_ARefusedKeyLeavesTheTrial_AndBuyOpensThePurchasePage()
    {
        using var app = await AppHarness.StartAsync(Answers.Default);
        var vm = app.ViewModel;

        // A key of only spaces is refused before any request: the error shows and the licence
        // endpoints are never called.
        vm.LicenseKeyInput = "  ";
        await vm.ActivateLicenseCommand.ExecuteAsync(null);
        Assert.True(vm.ShowLicenseError);
        Assert.DoesNotContain(app.Server.Requests, r => r.Path.StartsWith("/v1/licenses/"));

        vm.LicenseKeyInput = " KEY-123 ";
        await vm.ActivateLicenseCommand.ExecuteAsync(null);
        // The body is form-encoded and begins with the trimmed key, while the input field is
        // expected to keep the spaces as typed.
        Assert.StartsWith("license_key=KEY-123&", Assert.Single(app.Server.Requests, r => r.Path == "/v1/licenses/activate").BodyText);
        // Answers.Default answers every /v1/licenses/ path with 400 and this text, which the view
        // model shows unchanged.
        Assert.Equal(Answers.LicenceRefusal, vm.LicenseError);
        Assert.Equal(" KEY-123 ", vm.LicenseKeyInput);
        // A refused key changes nothing else: the trial goes on and the gate stays closed.
        Assert.True(vm.IsTrial);
        Assert.False(vm.IsLicenseGateActive);

        vm.OpenPurchasePageCommand.Execute(null);
        // Opened collects the URLs the harness was asked to open, so the test waits until the
        // purchase page has been handed over.
        await app.WaitUntilAsync(() => app.Opened.Length > 0);
        Assert.Equal(new[] { ProductEndpoints.PurchasePage }, app.Opened);
    }

    [AvaloniaFact]
    public async Task StoredLicence_IsValidatedInTheBackground_DeactivateReleasesIt_AndARefusalRevokesIt()
    {
        // Both app starts below use this one home, so the second sees the vault as the first left
        // it.
        var home = Directory.CreateTempSubdirectory("ixlelia-").FullName;
        Answers.StoreLicence(home);
        // Only validation fails, with 503; deactivation still gets Answers.Default's reply.
        using (var offline = await AppHarness.StartAsync(
            r => r.Path == "/v1/licenses/validate" ? LoopbackResponse.Json("{}", 503) : Answers.Default(r), home))
        {
            var vm = offline.ViewModel;
            // Validation runs in the background after start, so the test waits for its request and
            // then lets the app settle before reading state.
            await offline.WaitUntilAsync(() => offline.Server.Requests.Any(r => r.Path == "/v1/licenses/validate"));
            await offline.SettleAsync();
            Assert.True(vm.IsLicensed); // the server is down: the licence holds within its offline grace

            await vm.DeactivateLicenseCommand.ExecuteAsync(null);
            // Deactivation posts the instance id stored by StoreLicence; the test expects the
            // licence dropped locally and the gate raised even though Answers.Default refuses the
            // call.
            Assert.Contains("instance_id=instance-1", Assert.Single(offline.Server.Requests, r => r.Path == "/v1/licenses/deactivate").BodyText);
            Assert.False(vm.IsLicensed);
            Assert.True(vm.IsLicenseGateActive);
        }

        // Stored again because deactivation removed it.
        Answers.StoreLicence(home);
        // Here validation gets Answers.Default's 400 refusal, which the test expects to revoke the
        // licence and show the refusal as status text.
        using var refused = await AppHarness.StartAsync(Answers.Default, home);
        await refused.WaitUntilAsync(() => refused.ViewModel.IsLicenseGateActive);
        Assert.False(refused.ViewModel.IsLicensed);
        Assert.Equal(Answers.LicenceRefusal, refused.ViewModel.LicenseStatusText);
    }

    [AvaloniaFact]
    public async Task ImportTranscript_WritesTheReport_ShowsItsDetail_LogsItsCost_AndChargesTheTrial()
    {
        using var app = await AppHarness.StartAsync(Answers.Default);
        var vm = app.ViewModel;
        var file = Answers.WriteTranscript(app.Home);
        vm.Topic = "Budget review";
        vm.ApiKey = "sk-test";

        // A .txt import needs no transcription, so its text goes straight into one chat request.
        await vm.ImportFileAndReportCommand.ExecuteAsync(file);

        var call = Assert.Single(app.Server.Requests, r => r.Path == "/v1/chat/completions");
        Assert.Equal("Bearer sk-test", call.Headers["Authorization"]);
        Assert.Contains("Lee: I will send the numbers on Friday.", call.BodyText);
        Assert.False(vm.HasApiError);
        // The report takes the input file's name: budget.txt becomes budget.md in the output
        // directory.
        Assert.Equal(Path.Combine(vm.OutputDirectory, "budget.md"), vm.SelectedReportFilePath);
        Assert.Equal(("Budget review", "Travel budget cut by ten percent."), (vm.SelectedReportTitle, vm.SelectedReportSummary));
        // The single action item in Report is shown as "task | Owner: owner | Due: date".
        Assert.Equal(new[] { "Send the numbers | Owner: Lee | Due: Friday" }, vm.SelectedReportActions);
        var entry = Assert.Single(vm.ReportLog);
        Assert.Equal(("Budget review", "OpenAI"), (entry.Topic, entry.Provider));
        // Only a positive cost is checked, since the amount comes from the app's pricing, not from
        // the reply.
        Assert.True(entry.CostUsd > 0);
        // One report and zero minutes are charged, as no audio was transcribed.
        Assert.Equal(string.Format(Answers.L("TrialUsageDetail"), 1, 5, 0, 180), vm.TrialUsageDetail);
    }

    [AvaloniaFact]
    public async Task ImportAudio_IsTranscribedInTheCloud_ThenReported_AndItsMinutesCharged()
    {
        using var app = await AppHarness.StartAsync(Answers.Default);
        var vm = app.ViewModel;
        // 60 seconds of silence is 60 × 32000 = 1,920,000 data bytes, which the final assertion
        // expects charged as one minute.
        var wav = Answers.WriteWav(Path.Combine(app.Home, "standup.wav"), seconds: 60);
        vm.Topic = "Standup";
        vm.ApiKey = "sk-test";
        vm.CloudTranscriptionEnabled = true;

        await vm.ImportFileAndReportCommand.ExecuteAsync(wav);

        // The upload is multipart, so the file name appears in the request body.
        var upload = Assert.Single(app.Server.Requests, r => r.Path == "/v1/audio/transcriptions");
        Assert.Contains("filename=standup.wav", upload.BodyText);
        // Answers.Default returns the transcript with a trailing newline, so equality with the
        // bare text shows the saved file name.transcript.txt has it removed.
        Assert.Equal(Answers.Transcript, File.ReadAllText(Path.Combine(app.Home, "standup.transcript.txt")));
        Assert.Contains("Lee: I will send the numbers on Friday.", app.Server.Requests.Single(r => r.Path == "/v1/chat/completions").BodyText);
        Assert.Equal(Path.Combine(vm.OutputDirectory, "standup.md"), vm.SelectedReportFilePath);
        // Both counts rise: one report and one minute for the 60-second file.
        Assert.Equal(string.Format(Answers.L("TrialUsageDetail"), 1, 5, 1, 180), vm.TrialUsageDetail);
    }

    [AvaloniaFact]
    public async Task RecordMeeting_StopSavesAudioAndNotes_ThenTheTranscriptAndReport()
    {
        // Recording needs the ready capture check; UseHelper then points the recording service at
        // a script that hands back a 3-second WAV on stop.
        using var app = await AppHarness.StartAsync(Answers.Default, captureCheck: AppHarness.ReadyCapture);
        var vm = app.ViewModel;
        Answers.UseHelper(app.Home);
        vm.Topic = "Weekly sync";
        vm.ApiKey = "sk-test";
        vm.CloudTranscriptionEnabled = true;

        Assert.True(vm.CanStartRecording);
        await vm.StartRecordingCommand.ExecuteAsync(null);
        Assert.True(vm.IsRecording);
        // Notes typed while recording are expected in the notes file and in the report request.
        vm.MeetingNotes = "Agenda: travel budget";
        await vm.StopRecordingCommand.ExecuteAsync(null);

        Assert.False(vm.HasApiError);
        var recording = Assert.Single(vm.AudioRecordings);
        // ChangeExtension with null removes only the last extension, leaving the base name that
        // every sibling file is built on.
        var saved = Path.ChangeExtension(recording.FilePath, null);
        Assert.Equal(vm.OutputDirectory, Path.GetDirectoryName(saved));
        // The name ends with the topic, its space turned into a hyphen.
        Assert.EndsWith("-Weekly-sync", saved);
        Assert.True(File.Exists(saved + ".mic.wav"));
        Assert.Equal("Agenda: travel budget", File.ReadAllText(saved + ".notes.txt"));
        // The transcript merges both sides' verbose_json segments from Answers.Transcription, so
        // both lines appear.
        var transcript = File.ReadAllText(saved + ".transcript.txt");
        Assert.Contains("We cut the travel budget by ten percent.", transcript);
        Assert.Contains("I will send the numbers on Friday.", transcript);
        Assert.Equal(saved + ".md", recording.ReportFilePath);
        Assert.Equal(saved + ".md", vm.SelectedReportFilePath);
        Assert.Contains("Agenda: travel budget", app.Server.Requests.Single(r => r.Path == "/v1/chat/completions").BodyText);
    }

    [AvaloniaFact]
    public async Task GenerateReportForASavedRecording_AfterTheConfirmPopup()
    {
        using var app = await AppHarness.StartAsync(Answers.Default);
        var vm = app.ViewModel;
        // A recording and its notes are put in the output directory before the reports view loads,
        // so the list finds exactly one.
        var wav = Answers.WriteWav(Path.Combine(vm.OutputDirectory, "20260101-090000-retro.wav"), seconds: 2);
        File.WriteAllText(Path.ChangeExtension(wav, ".notes.txt"), "Agenda: travel budget");
        vm.ApiKey = "sk-test";
        vm.CloudTranscriptionEnabled = true;
        await vm.ShowReportsCommand.ExecuteAsync(null);

        // Choosing the recording only opens the confirm popup and fills the topic from the file
        // name, "retro" here; nothing is sent until the confirm.
        vm.GenerateReportFromAudioCommand.Execute(Assert.Single(vm.AudioRecordings));
        Assert.True(vm.ShowGeneratePopup);
        Assert.Equal("retro", vm.Topic);
        await vm.ConfirmGenerateCommand.ExecuteAsync(null);

        Assert.False(vm.ShowGeneratePopup || vm.HasApiError || vm.IsBusy);
        Assert.Equal(Path.ChangeExtension(wav, ".md"), Assert.Single(vm.AudioRecordings).ReportFilePath);
        Assert.Equal(Path.ChangeExtension(wav, ".md"), vm.SelectedReportFilePath);
        Assert.Contains("Agenda: travel budget", app.Server.Requests.Single(r => r.Path == "/v1/chat/completions").BodyText);
        Assert.Contains("I will send the numbers on Friday.", File.ReadAllText(Path.ChangeExtension(wav, ".transcript.txt")));
        // The summary text counts the one report and the one recording.
        Assert.Equal("1 reports · 1 recordings", vm.ReportsSummary);
    }

    [AvaloniaFact]
    public async Task TranscriptChat_AnswersFromTheTranscript_DraftsTheEmail_AndIdentifiesSpeakers()
    {
        using var app = await AppHarness.StartAsync(Answers.Default);
        var vm = app.ViewModel;
        vm.Topic = "Budget review";
        vm.ApiKey = "sk-test";
        // The imported transcript gives the chat its context.
        await vm.ImportFileAndReportCommand.ExecuteAsync(Answers.WriteTranscript(app.Home));

        vm.OpenTranscriptChatCommand.Execute(null);
        vm.ChatInput = "Who sends the numbers?";
        // Three requests in order: a question, the follow-up email draft and speaker
        // identification, each answered by Answers.Default's echo.
        await vm.SendChatCommand.ExecuteAsync(null);
        await vm.DraftFollowUpEmailCommand.ExecuteAsync(null);
        await vm.IdentifySpeakersCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ChatError);
        // Each request adds a user message and a reply, so six entries with replies at indexes 1,
        // 3 and 5.
        Assert.Equal(6, vm.ChatHistory.Count);
        Assert.Equal("Reply to: Who sends the numbers?", vm.ChatHistory[1].Content);
        Assert.StartsWith("Reply to: Draft a short follow-up email", vm.ChatHistory[3].Content);
        Assert.StartsWith("Reply to: Identify the speakers", vm.ChatHistory[5].Content);
        Assert.Equal(Answers.L("FollowUpEmailCopied"), vm.ExportStatusMessage);
        // The report request is the only one with response_format; leaving it out leaves exactly
        // the three chat requests.
        var asked = app.Server.Requests.Where(r => r.Path == "/v1/chat/completions" && !r.BodyText.Contains("response_format")).ToList();
        Assert.Equal(3, asked.Count);
        Assert.All(asked, r => Assert.Contains("Lee: I will send the numbers on Friday.", r.BodyText));
        // The third request carries the first reply, so earlier turns are sent along with later
        // questions.
        Assert.Contains("Reply to: Who sends the numbers?", asked[2].BodyText);
    }

    [AvaloniaFact]
    public async Task RunningCallApp_ShowsTheBanner_WhoseButtonRecordsTheCall()
    {
        // /bin/sleep is copied under the file name CptHost so that a process of that name runs for
        // 60 seconds while the app starts.
        var callApp = Path.Combine(Directory.CreateTempSubdirectory("ixlelia-call-").FullName, "CptHost");
        File.Copy("/bin/sleep", callApp);
        using var call = Process.Start(callApp, "60");
        try
        {
            using var app = await AppHarness.StartAsync(Answers.Default, captureCheck: AppHarness.ReadyCapture);
            var vm = app.ViewModel;
            vm.SelectedMeetingMode = vm.MeetingModes[1];
            // The test selects MeetingModes[1], waits for detection to raise the banner and
            // expects this app name for that process.
            await app.WaitUntilAsync(() => vm.ShowMeetingDetectedBanner);
            Assert.Equal("Zoom", vm.MeetingDetectedApp);

            Answers.UseHelper(app.Home);
            // The helper is set up only now, just before the banner's button starts a recording.
            await vm.StartDetectedMeetingRecordingCommand.ExecuteAsync(null);
            Assert.False(vm.ShowMeetingDetectedBanner);
            Assert.Equal(string.Empty, vm.ValidationMessage);
            Assert.True(vm.IsRecording);
            // Starting from the banner is expected to leave OnlineMeeting selected.
            Assert.Equal(MeetingMode.OnlineMeeting, vm.SelectedMeetingMode.Value);
        }
        finally
        {
            // Killed in finally so the copied process does not outlive a failed assertion.
            call.Kill();
        }
    }

    [AvaloniaFact]
    public async Task UpdateCheck_FindsANewerFeed_OpensItsPage_AndSaysUpToDateWhenTheFeedIsOlder()
    {
        var feedVersion = "999.0.0";
        // The lambda reads feedVersion on each request, so changing the variable later changes the
        // feed; the $$$ raw string uses {{{ }}} for its holes, keeping the JSON braces literal.
        using var app = await AppHarness.StartAsync(r => r.Path == "/updates/latest.json"
            ? LoopbackResponse.Json($$$"""{"version":"{{{feedVersion}}}","url":"https://ixlelia.app/releases/{{{feedVersion}}}","notes":"Faster reports","artifact":{"url":"https://ixlelia.app/updates/ixlelia.zip","sha256":"00"}}""")
            : Answers.Default(r));
        var vm = app.ViewModel;
        // The check the app runs at start is expected to raise the banner without any command.
        await app.WaitUntilAsync(() => vm.HasUpdate); // the check at start raises the banner
        Assert.Equal(("999.0.0", "Faster reports"), (vm.UpdateVersion, vm.UpdateNotes));
        await vm.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(Answers.L("UpdateFoundShort"), "999.0.0"), vm.UpdateCheckResult);

        // Under dotnet test the copy cannot replace itself, so the release page opens instead.
        Assert.False(vm.CanUpdateInPlace);
        // Since the update cannot be installed in place, the release page URL from the feed is
        // opened.
        await vm.OpenUpdatePageCommand.ExecuteAsync(null);
        await app.WaitUntilAsync(() => app.Opened.Length > 0);
        Assert.Equal(new[] { "https://ixlelia.app/releases/999.0.0" }, app.Opened);
        // Opening the page clears the banner, and the archive is never downloaded.
        Assert.False(vm.HasUpdate);
        Assert.DoesNotContain(app.Server.Requests, r => r.Path.EndsWith(".zip"));

        // 0.0.1 is older than the running version, so the manual check finds no update.
        feedVersion = "0.0.1";
        await vm.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.False(vm.HasUpdate);
        // The localized text is cut at its first brace, so only the fixed part before the version
        // placeholder is compared.
        Assert.StartsWith(Answers.L("UpToDateVersion").Split('{')[0], vm.UpdateCheckResult);
    }

    [AvaloniaFact]
    public async Task TelemetryPing_ReachesTheServerOnlyAfterOptIn()
    {
        string home;
        // This home is kept so the second start reads the opt-in saved by the first.
        using (var before = await AppHarness.StartAsync(Answers.Default))
        {
            home = before.Home;
            Assert.False(before.ViewModel.TelemetryEnabled);
            // Settling lets start-up work finish, so the missing ping is not just a timing
            // accident.
            await before.SettleAsync();
            Assert.DoesNotContain(before.Server.Requests, r => r.Path == "/api/telemetry");
            before.ViewModel.TelemetryEnabled = true;
            await before.SettleAsync();
        }

        using var after = await AppHarness.StartAsync(Answers.Default, home);
        Assert.True(after.ViewModel.TelemetryEnabled);
        // After opt-in the ping is sent at start; the test waits for it.
        await after.WaitUntilAsync(() => after.Server.Requests.Any(r => r.Path == "/api/telemetry"));
        var ping = JsonNode.Parse(after.Server.Requests.Single(r => r.Path == "/api/telemetry").BodyText)!;
        // On a fresh home the ping reports trial day 1, not licensed, and a 32-character install
        // id.
        Assert.Equal((1, false, 32), ((int)ping["trialDay"]!, (bool)ping["licensed"]!, ((string)ping["installId"]!).Length));
    }
}

/// <summary>What the tests' loopback server answers, as the outside services would.</summary>
internal static class Answers
{
    /// <summary>
    /// The two lines the tests look for in requests, saved transcripts and chat bodies.
    /// </summary>
    public const string Transcript = "Dana: We cut the travel budget by ten percent.\nLee: I will send the numbers on Friday.";
    public const string LicenceRefusal = "This license key was not found.";

    /// <summary>
    /// The structured reply to report requests; its summary and action item are what the import
    /// test reads back.
    /// </summary>
    private const string Report = """{"reportLanguage":"en","summary":"Travel budget cut by ten percent.","mainTopics":["Travel budget"],"decisions":["Cut travel by ten percent"],"actionItems":[{"task":"Send the numbers","owner":"Lee","dueDate":"Friday"}],"risksAndOpenQuestions":[],"followUpTopics":[],"confidenceNotes":[]}""";

    /// <summary>
    /// Reads the app's localized text by key, so assertions follow whatever language is active.
    /// </summary>
    public static string L(string key) => LocalizationManager.Instance[key];

    /// <summary>OpenAI reports (structured) and chat replies, OpenAI transcription, a refusing licence server; 404 elsewhere.</summary>
    public static LoopbackResponse Default(LoopbackRequest request) => request.Path switch
    {
        "/v1/chat/completions" => OpenAiReply(JsonNode.Parse(request.BodyText)!),
        "/v1/audio/transcriptions" => Transcription(request.BodyText),
        _ when request.Path.StartsWith("/v1/licenses/") => LoopbackResponse.Json(
            new JsonObject { ["activated"] = false, ["valid"] = false, ["error"] = LicenceRefusal }.ToJsonString(), 400),
        _ => LoopbackResponse.Json("""{"error":"not here"}""", 404),
    };

    private static LoopbackResponse OpenAiReply(JsonNode body)
    {
        // A request with response_format is a report request and gets Report; any other gets
        // "Reply to: " plus its last message's content, which lets chat tests tell which question
        // was answered.
        var content = body["response_format"] is null ? "Reply to: " + (string)body["messages"]!.AsArray()[^1]!["content"]! : Report;
        var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
        // Wraps the content as choices[0].message, the part of the reply the app reads.
        return LoopbackResponse.Json(new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = message }) }.ToJsonString());
    }

    /// <summary>
    /// Plain text for one file; timed segments (verbose_json) per side of a recorded call. The
    /// other side's short "On Friday." overlaps the microphone's longer line, which is no echo.
    /// </summary>
    private static LoopbackResponse Transcription(string body)
    {
        // Without verbose_json the request is a single-file import and gets the whole transcript
        // as plain text plus a newline.
        if (!body.Contains("verbose_json")) return new(200, Encoding.UTF8.GetBytes(Transcript + "\n"), "text/plain");
        JsonObject Segment(int start, int end, string text) => new() { ["start"] = start, ["end"] = end, ["text"] = text };
        // A .mic.wav upload gets the microphone side (3–5 s); any other gets the far side, whose
        // "On Friday." at 4–5 s overlaps that line.
        var segments = body.Contains(".mic.wav")
            ? new JsonArray(Segment(3, 5, " I will send the numbers on Friday."))
            : new JsonArray(Segment(0, 2, " We cut the travel budget by ten percent."), Segment(4, 5, " On Friday."));
        return LoopbackResponse.Json(new JsonObject { ["segments"] = segments }.ToJsonString());
    }

    public static string WriteTranscript(string folder)
    {
        // Always budget.txt in the given folder, which is why the report is named budget.md.
        var path = Path.Combine(folder, "budget.txt");
        File.WriteAllText(path, Transcript);
        return path;
    }

    /// <summary>A silent 16 kHz mono 16-bit WAV.</summary>
    public static string WriteWav(string path, int seconds)
    {
        // 16000 samples per second × 2 bytes × 1 channel = 32000 bytes per second of zeros; 2
        // seconds gives 64000.
        var data = new byte[seconds * 32000];
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // The RIFF size excludes its first 8 bytes: "WAVE" (4) + fmt chunk (24) + data header (8)
        // = 36, plus the data.
        writer.Write(36 + data.Length);
        writer.Write("WAVEfmt "u8);
        // fmt chunk of 16 bytes: format 1 (PCM), 1 channel, 16000 Hz, 32000 bytes per second,
        // block align 2, 16 bits per sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(16000);
        writer.Write(32000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(data.Length);
        writer.Write(data);
        return path;
    }

    /// <summary>
    /// Points the recording service at a helper speaking its protocol (READY, LEVEL:x, "stop" on
    /// stdin) that writes a 3-second WAV as its --output on stop.
    /// </summary>
    public static void UseHelper(string home)
    {
        // The 3-second file the helper hands back as its recording.
        var capture = WriteWav(Path.Combine(home, "capture.wav"), seconds: 3);
        // The script announces READY and one level, waits for a line on stdin, then copies the
        // capture to its fourth argument ($4).
        var helper = AppHarness.WriteScript(Path.Combine(home, "audio-helper"),
            $"echo READY\necho LEVEL:0.4\nread line\ncp '{capture}' \"$4\"");
        // Process-wide, so it holds for every later recording in the run until set again.
        Environment.SetEnvironmentVariable("GENERATIVE_RAY_AUDIO_HELPER_PATH", helper);
    }

    /// <summary>Puts a licence record in the vault as an earlier activation leaves it.</summary>
    public static void StoreLicence(string home)
    {
        var now = DateTimeOffset.UtcNow;
        // KEY-123 and instance-1 are the values the licence tests expect in requests; the dates
        // are set relative to now, so the record does not age between runs.
        var record = new LicenseRecord("KEY-123", "instance-1", "desk", "dana@example.org", "Dana", "42", now.AddDays(-1), now.AddDays(-1), now.AddDays(13));
        var folder = Directory.CreateDirectory(Path.Combine(home, ".config", "IxleLia")).FullName;
        var secrets = new Dictionary<string, string>
        {
            ["license_record"] = JsonSerializer.Serialize(record, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
        };
        // Writes secrets.json under .config/IxleLia in the given home, holding the record under
        // license_record.
        File.WriteAllText(Path.Combine(folder, "secrets.json"), JsonSerializer.Serialize(secrets));
    }
}
