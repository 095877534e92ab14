namespace IxleLia.Domain.Templates;

/// <summary>
/// Defines the structural behavior and user-editable mini-prompt of a report.
/// </summary>
public sealed record ReportTemplate(
    string Id,
    string DisplayName,
    string Description,
    string SystemPrompt,
    string Placeholder,
    bool IsBuiltIn);
