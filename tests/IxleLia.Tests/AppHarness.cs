/*
 * Runs the program's view model as the program joins it: DesktopAppComposition builds the services
 * with the user's folders in a temporary directory and IXLELIA_SERVICE_BASE_URL pointing at a
 * loopback server the test runs, and MainWindowViewModel gets them as App.axaml.cs hands them on.
 * Tests using it are [AvaloniaFact]s in EnvironmentCollection.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using IxleLia.App.Services;
using IxleLia.App.ViewModels;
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
    private static readonly string[] FolderVariables = { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DOCUMENTS_DIR" };
    private readonly Dictionary<string, string?> _saved = new();

    private AppHarness(Func<LoopbackRequest, LoopbackResponse> respond, string? home)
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
        Services = DesktopAppComposition.Create();
        ViewModel = new MainWindowViewModel(
            Services.SettingsStore,
            Services.SecretVault,
            Services.LiveCaptureCapabilityService,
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

    /// <summary>Starts the view model on a fresh (or the given) home folder, as the program does at start.</summary>
    public static async Task<AppHarness> StartAsync(Func<LoopbackRequest, LoopbackResponse>? respond = null, string? home = null)
    {
        var harness = new AppHarness(respond ?? (_ => LoopbackResponse.Json("{\"error\":\"not here\"}", 404)), home);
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

    public void Dispose()
    {
        ViewModel.ShutdownChildren();
        Server.Dispose();
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}
