/*
 * Estimated input and output token counts and US-dollar cost, labelled with the provider and model
 * names.
 */
namespace IxleLia.Domain.Reports;

public sealed record ReportCostInfo(
    int EstimatedInputTokens,
    int EstimatedOutputTokens,
    double EstimatedCostUsd,
    string ProviderName,
    string ModelName);
