/*
 * Builds the desktop app's whole service graph by hand in one call and returns it bundled as
 * DesktopAppServices. Each network-facing service gets an HttpClient chosen by how long its calls
 * may run. One shared five-minute client serves AI providers, transcription, chat, update checks
 * and the model catalog. Separate clients serve update downloads, licensing, trial checks and
 * telemetry. A single secret vault instance goes to the bundle, licensing and telemetry alike.
 */
using IxleLia.Application.Pipelines;
using IxleLia.Infrastructure.Audio;
using IxleLia.Infrastructure.Http;
using IxleLia.Infrastructure.Providers;
using IxleLia.Infrastructure.Reports;
using IxleLia.Infrastructure.Settings;
using IxleLia.Infrastructure.Transcription;

namespace IxleLia.App.Services;

public static class DesktopAppComposition
{
    public static DesktopAppServices Create()
    {
        // This five-minute timeout applies to every service handed this shared client.
        var httpClient = ServiceBaseUrlHandler.CreateClient(TimeSpan.FromMinutes(5));

        var settingsStore = new JsonSettingsStore();
        var secretVault = new PlatformSecretVault();
        var exporter = new MarkdownReportExporter();
        var pipeline = new MeetingSummaryPipeline(new AiProviderFactory(httpClient), exporter);
        var liveCaptureCapabilityService = new LiveCaptureCapabilityService();
        var audioRecordingService = new ExternalProcessAudioRecordingService();
        var transcriptionService = new CloudTranscriptionService(httpClient);
        var reportLogStore = new JsonReportLogStore();
        var updateChecker = new IxleLia.Infrastructure.Updates.WebsiteUpdateChecker(httpClient);
        // Update downloads get their own client so their twenty-minute limit doesn't loosen the
        // shared one.
        var updateDownloadClient = ServiceBaseUrlHandler.CreateClient(TimeSpan.FromMinutes(20));
        var updateInstaller = new IxleLia.Infrastructure.Updates.UpdateInstaller(updateDownloadClient);
        var meetingDetector = new MeetingDetector();

        var licenseHttpClient = ServiceBaseUrlHandler.CreateClient(TimeSpan.FromSeconds(15));
        // Trial state lives in a license subfolder of the settings directory.
        var trialStateStore = new IxleLia.Infrastructure.Licensing.TrialStateStore(
            Path.Combine(AppDataPaths.GetSettingsDirectory(), "license"));
        var licenseClient = new IxleLia.Infrastructure.Licensing.LemonSqueezyLicenseClient(licenseHttpClient);
        var trialHttpClient = ServiceBaseUrlHandler.CreateClient(TimeSpan.FromSeconds(6));
        var trialServerClient = new IxleLia.Infrastructure.Licensing.TrialServerClient(
            trialHttpClient,
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0");
        var licenseService = new IxleLia.Infrastructure.Licensing.LicenseService(
            secretVault,
            trialStateStore,
            licenseClient,
            trialServerClient);
        // Templates are stored in a templates subfolder of the settings directory.
        var templateStore = new IxleLia.Infrastructure.Templates.JsonTemplateStore(
            Path.Combine(AppDataPaths.GetSettingsDirectory(), "templates"));
        var reportFormatExporter = new ReportFormatExporter();
        var transcriptChatService = new TranscriptChatService(httpClient);

        var telemetryHttpClient = ServiceBaseUrlHandler.CreateClient(TimeSpan.FromSeconds(8));
        // Telemetry reuses the same secret vault that licensing receives.
        var telemetryService = new IxleLia.Infrastructure.Telemetry.AnonymousTelemetryService(
            telemetryHttpClient, secretVault);

        // Shares the AI provider HTTP client.
        var modelCatalogService = new ModelCatalogService(httpClient);

        // The arguments are positional, so their order must match the DesktopAppServices
        // constructor.
        return new DesktopAppServices(
            settingsStore,
            secretVault,
            liveCaptureCapabilityService,
            pipeline,
            audioRecordingService,
            transcriptionService,
            reportLogStore,
            updateChecker,
            licenseService,
            templateStore,
            reportFormatExporter,
            transcriptChatService,
            telemetryService,
            modelCatalogService,
            meetingDetector,
            updateInstaller);
    }
}
