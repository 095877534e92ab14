/*
 * Groups the settings, secret, capture, recording, transcription, report, update, license,
 * template, chat, telemetry, model and meeting-detection services with the summary pipeline into
 * one immutable record, so they can be passed around as one value.
 */
using Avalonia.Controls;
using IxleLia.Application.Contracts;
using IxleLia.Application.Pipelines;

namespace IxleLia.App.Services;

/// <summary>
/// Positional record: each parameter becomes a read-only property, and equality compares all
/// sixteen members.
/// </summary>
public sealed record DesktopAppServices(
    ISettingsStore SettingsStore,
    ISecretVault SecretVault,
    ILiveCaptureCapabilityService LiveCaptureCapabilityService,
    MeetingSummaryPipeline MeetingSummaryPipeline,
    IAudioRecordingService AudioRecordingService,
    IConfigurableTranscriptionService TranscriptionService,
    IReportLogStore ReportLogStore,
    IUpdateChecker UpdateChecker,
    ILicenseService LicenseService,
    ITemplateStore TemplateStore,
    IReportFormatExporter ReportFormatExporter,
    ITranscriptChatService TranscriptChatService,
    ITelemetryService TelemetryService,
    IModelCatalogService ModelCatalogService,
    IMeetingDetector MeetingDetector,
    IUpdateInstaller UpdateInstaller);
