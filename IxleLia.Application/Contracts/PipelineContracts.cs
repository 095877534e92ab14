/*
 * Contracts of the report pipeline: the AI providers it asks, the exporters that write a report,
 * the progress it reports, the result it returns and the rough pricing behind its cost estimate.
 */
using IxleLia.Domain.Meetings;
using IxleLia.Domain.Reports;

namespace IxleLia.Application.Contracts;

public interface IAiProviderFactory
{
    IAiReportProvider Create(AiProviderKind provider);
}

public interface IAiReportProvider
{
    AiProviderKind ProviderKind { get; }
    string DefaultModel { get; }

    Task<string> GenerateStructuredJsonAsync(StructuredGenerationRequest request, CancellationToken cancellationToken = default);
}

public interface IReportExporter
{
    Task<string> ExportAsync(MeetingContext context, MeetingReport report, ReportCostInfo? costInfo, CancellationToken cancellationToken = default);
}

public enum ReportExportFormat
{
    Html,
    Json,
    Docx,
    Pdf,
}

public interface IReportFormatExporter
{
    /// <summary>Writes the report in the given format beside the source report and returns its path.</summary>
    Task<string> ExportAsync(
        MeetingContext context,
        MeetingReport report,
        ReportCostInfo? costInfo,
        ReportExportFormat format,
        string sourceReportPath,
        CancellationToken cancellationToken = default);
}

public sealed record PipelineProgressUpdate(string StageKey, string Status, bool IsCompleted);

public sealed record MeetingProcessingResult(
    MeetingReport Report,
    string OutputFilePath,
    int ChunkCount,
    ReportCostInfo CostInfo);

public static class ProviderPricing
{
    /// <summary>About four characters make one token.</summary>
    public static int EstimateTokens(int characters) => characters <= 0 ? 0 : (characters + 3) / 4;

    /// <summary>US dollars, from plain per-provider rates per million input and output tokens.</summary>
    public static double EstimateCost(AiProviderKind provider, int inputTokens, int outputTokens)
    {
        var (input, output) = provider switch
        {
            AiProviderKind.OpenAI => (0.40, 1.60),
            AiProviderKind.Anthropic => (3.00, 15.00),
            AiProviderKind.Google => (0.30, 2.50),
            _ => (0.0, 0.0),
        };
        return (inputTokens * input + outputTokens * output) / 1_000_000d;
    }
}
