/*
 * Runs the program's view model as the program joins it: DesktopAppComposition builds the services
 * with the user's folders in a temporary directory and IXLELIA_SERVICE_BASE_URL pointing at a
 * loopback server the test runs, and MainWindowViewModel gets them as App.axaml.cs hands them on.
 * An xdg-open on PATH records what the program opens (Opened) instead of starting a browser. The
 * capture check may be given: Linux's reports Unsupported, so the recording jobs pass ReadyCapture.
 * Tests using it are [AvaloniaFact]s in EnvironmentCollection.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using IxleLia.App.Services;
using IxleLia.App.ViewModels;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;
using IxleLia.Infrastructure.Http;

[assembly: AvaloniaTestApplication(typeof(IxleLia.Tests.TestAppBuilder))]

namespace IxleLia.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<IxleLia.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class AppHarness : IDisposable
{
    private static readonly string[] FolderVariables = { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DOCUMENTS_DIR", "PATH", "GENERATIVE_RAY_AUDIO_HELPER_PATH" };
    private readonly Dictionary<string, string?> _saved = new();

    private AppHarness(Func<LoopbackRequest, LoopbackResponse> respond, string? home, ILiveCaptureCapabilityService? captureCheck)
    {
        Home = home ?? Directory.CreateTempSubdirectory("ixlelia-").FullName;
        Server = new LoopbackServer(respond);
        foreach (var name in FolderVariables.Append(ServiceBaseUrlHandler.VariableName))
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
        }

        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(Home, "Documents"));
        Environment.SetEnvironmentVariable(ServiceBaseUrlHandler.VariableName, Server.BaseUrl);
        var bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
        WriteScript(Path.Combine(bin, "xdg-open"), $"echo \"$1\" >> '{Path.Combine(Home, "opened.log")}'");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _saved["PATH"]);
        Services = DesktopAppComposition.Create();
        ViewModel = new MainWindowViewModel(
            Services.SettingsStore,
            Services.SecretVault,
            captureCheck ?? Services.LiveCaptureCapabilityService,
            Services.MeetingSummaryPipeline,
            Services.AudioRecordingService,
            Services.TranscriptionService,
            Services.ReportLogStore,
            Services.UpdateChecker,
            Services.LicenseService,
            Services.TemplateStore,
            Services.ReportFormatExporter,
            Services.TranscriptChatService,
            Services.TelemetryService,
            Services.MeetingDetector,
            Services.UpdateInstaller);
    }

    public string Home { get; }
    public LoopbackServer Server { get; }
    public DesktopAppServices Services { get; }
    public MainWindowViewModel ViewModel { get; }

    /// <summary>What the program asked xdg-open to open, in order.</summary>
    public string[] Opened => File.Exists(Path.Combine(Home, "opened.log")) ? File.ReadAllLines(Path.Combine(Home, "opened.log")) : [];

    /// <summary>The capture check of a platform where capture can start.</summary>
    public static ILiveCaptureCapabilityService ReadyCapture { get; } = new ReadyCaptureCheck();

    /// <summary>Starts the view model on a fresh (or the given) home folder, as the program does at start.</summary>
    public static async Task<AppHarness> StartAsync(
        Func<LoopbackRequest, LoopbackResponse>? respond = null, string? home = null, ILiveCaptureCapabilityService? captureCheck = null)
    {
        var harness = new AppHarness(respond ?? (_ => LoopbackResponse.Json("{\"error\":\"not here\"}", 404)), home, captureCheck);
        await harness.ViewModel.InitializeAsync();
        await harness.SettleAsync();
        return harness;
    }

    /// <summary>Lets posted UI work and background calls finish.</summary>
    public async Task SettleAsync(int milliseconds = 300)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public async Task WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The view model did not reach the expected state.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>Writes an executable /bin/sh script and returns its path.</summary>
    public static string WriteScript(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public void Dispose()
    {
        ViewModel.ShutdownChildren();
        Services.MeetingDetector.Stop();
        Server.Dispose();
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    private sealed class ReadyCaptureCheck : ILiveCaptureCapabilityService
    {
        public CaptureReadinessSnapshot GetSnapshot(MeetingMode meetingMode) =>
            new(LiveCaptureReadiness.Ready, "Capture", string.Empty, string.Empty, true, true);

        public bool RequestPermission() => true;
    }
}
