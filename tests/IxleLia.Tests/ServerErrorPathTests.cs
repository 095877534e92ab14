/*
 * The error paths the server and device jobs rest on: a provider's API error, a failed
 * transcription and a failing recording helper, each ending in its overlay or banner with the UI
 * idle and nothing reported, logged or charged.
 */
using Avalonia.Headless.XUnit;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.Tests;

/// <summary>
/// xUnit runs the tests of one collection one at a time, which matters here because these tests set
/// process-wide environment variables such as the helper path.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public class ServerErrorPathTests
{
    [AvaloniaFact]
    public async Task ProviderApiErrors_ShowTheApiErrorOverlay_AndNothingIsReportedLoggedOrCharged()
    {
        // Every chat completion is answered by its bearer key: "sk-quota" gets a 429 quota error,
        // any other key a 401, and all other paths fall through to Answers.Default; the ready
        // capture check is needed because the second half records.
        using var app = await AppHarness.StartAsync(r => r.Path != "/v1/chat/completions" ? Answers.Default(r)
            : r.Headers["Authorization"] == "Bearer sk-quota"
                ? LoopbackResponse.Json("""{"error":{"message":"You exceeded your current quota."}}""", 429)
                : LoopbackResponse.Json("""{"error":{"message":"Incorrect API key provided."}}""", 401),
            captureCheck: AppHarness.ReadyCapture);
        var vm = app.ViewModel;
        vm.Topic = "Budget review";
        vm.ApiKey = "sk-quota";
        // A plain transcript import goes straight to the chat endpoint with the quota key, so the
        // server's own message is expected after the status code in the overlay text.
        await vm.ImportFileAndReportCommand.ExecuteAsync(Answers.WriteTranscript(app.Home));
        Assert.Equal((Answers.L("ErrImportTitle"), "OpenAI rate limit or quota exceeded (429). You exceeded your current quota."),
            (vm.ApiErrorTitle, vm.ApiErrorMessage));

        // After a recording the error is named for what the user can do; audio and transcript stay.
        Answers.UseHelper(app.Home);
        vm.Topic = "Weekly sync";
        vm.ApiKey = "sk-expired";
        vm.CloudTranscriptionEnabled = true;
        // With "sk-expired" the report call fails with 401, while cloud transcription of the
        // recording still succeeds through Answers.Default.
        await vm.StartRecordingCommand.ExecuteAsync(null);
        await vm.StopRecordingCommand.ExecuteAsync(null);
        Assert.Equal((string.Format(Answers.L("ErrApiKeyInvalidTitle"), "OpenAI"), Answers.L("ErrApiKeyInvalid")),
            (vm.ApiErrorTitle, vm.ApiErrorMessage));
        // The recording is kept and its transcript file sits beside it, though no report was
        // written.
        var recording = Assert.Single(vm.AudioRecordings);
        Assert.True(File.Exists(Path.ChangeExtension(recording.FilePath, ".transcript.txt")));
        Assert.False(recording.HasReport);

        Assert.Empty(vm.Reports);
        Assert.Empty(vm.ReportLog);
        // Neither failed attempt is charged: the first and third format arguments are the counts
        // that rise to 1 in the successful import tests.
        Assert.Equal(string.Format(Answers.L("TrialUsageDetail"), 0, 5, 0, 180), vm.TrialUsageDetail);
        Assert.False(vm.IsBusy || vm.IsRecording || vm.IsGeneratingReport);
    }

    [AvaloniaFact]
    public async Task FailedCloudTranscription_FallsBackToLocalWhisper_WhoseModelIsAskedOfTheRedirectedHostOnly()
    {
        // Only the cloud transcription endpoint fails (500); the local model download gets
        // Answers.Default's 404.
        using var app = await AppHarness.StartAsync(r => r.Path == "/v1/audio/transcriptions"
            ? LoopbackResponse.Json("""{"error":{"message":"Server busy."}}""", 500)
            : Answers.Default(r));
        var vm = app.ViewModel;
        vm.Topic = "Standup";
        vm.ApiKey = "sk-test";
        vm.CloudTranscriptionEnabled = true;

        // A 2-second silent WAV with cloud transcription on makes the upload the first step.
        await vm.ImportFileAndReportCommand.ExecuteAsync(Answers.WriteWav(Path.Combine(app.Home, "standup.wav"), seconds: 2));

        // The loopback server has no model (404), so the local fallback fails too.
        Assert.Single(app.Server.Requests, r => r.Path == "/v1/audio/transcriptions");
        // Exactly one GET for the local model file reaches the loopback server; its 404 ends the
        // fallback, so the import fails before any report request is made.
        Assert.Single(app.Server.Requests, r => r.Method == "GET" && r.Path.EndsWith("/ggml-base.bin"));
        Assert.True(vm.HasApiError);
        Assert.Equal(Answers.L("ErrImportTitle"), vm.ApiErrorTitle);
        Assert.DoesNotContain(app.Server.Requests, r => r.Path == "/v1/chat/completions");
        Assert.Empty(vm.Reports);
        Assert.False(vm.IsBusy);
    }

    [AvaloniaFact]
    public async Task RecordingHelperFailures_ShowTheirBannerOrOverlay_AndLeaveTheUiIdle()
    {
        using var app = await AppHarness.StartAsync(Answers.Default, captureCheck: AppHarness.ReadyCapture);
        var vm = app.ViewModel;
        vm.Topic = "Weekly sync";
        const string helperVariable = "GENERATIVE_RAY_AUDIO_HELPER_PATH";

        // The "denied" script prints an ERROR line instead of READY and exits 1, so recording
        // never starts and the test expects the microphone help banner rather than an overlay.
        Environment.SetEnvironmentVariable(helperVariable, AppHarness.WriteScript(Path.Combine(app.Home, "denied"),
            "echo 'ERROR:Microphone access denied'\nexit 1"));
        await vm.StartRecordingCommand.ExecuteAsync(null);
        Assert.False(vm.IsRecording);
        Assert.Equal(Answers.L("BannerMicPermissionHelp"), vm.ErrorBannerMessage);

        // The "broken" script says READY, so recording starts; after reading the stop line it
        // writes to stderr and exits 3, and the test expects that stderr text in the stop overlay
        // with no recording listed.
        Environment.SetEnvironmentVariable(helperVariable, AppHarness.WriteScript(Path.Combine(app.Home, "broken"),
            "echo READY\nread line\necho 'disk full' >&2\nexit 3"));
        await vm.StartRecordingCommand.ExecuteAsync(null);
        Assert.True(vm.IsRecording);
        Assert.False(vm.HasErrorBanner);
        await vm.StopRecordingCommand.ExecuteAsync(null);
        Assert.Equal(Answers.L("ErrRecordStopTitle"), vm.ApiErrorTitle);
        Assert.Contains("disk full", vm.ApiErrorMessage);
        Assert.False(vm.IsRecording || vm.IsBusy || vm.IsGeneratingReport);
        Assert.Empty(vm.AudioRecordings);

        // A stop cancelled before the helper has finished kills it: nothing could stop it later.
        var pidFile = Path.Combine(app.Home, "helper.pid");
        // $$ writes the shell's PID, and exec replaces the shell with sleep under that same PID,
        // so the file names the process that has to be killed.
        Environment.SetEnvironmentVariable(helperVariable, AppHarness.WriteScript(Path.Combine(app.Home, "slow"),
            $"echo $$ > '{pidFile}'\necho READY\nexec sleep 30"));
        var recorder = app.Services.AudioRecordingService;
        await recorder.StartAsync(MeetingMode.PhysicalMeeting, "Slow", new Progress<AudioCaptureProgress>(), CancellationToken.None);
        // The token cancels after 300 ms, long before the 30-second sleep ends, so StopAsync is
        // expected to throw a cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => recorder.StopAsync(new CancellationTokenSource(300).Token));
        // On Linux a live process has a /proc/<pid> directory; its absence shows the helper was
        // killed rather than left running.
        Assert.False(Directory.Exists("/proc/" + File.ReadAllText(pidFile).Trim()));
    }
}
