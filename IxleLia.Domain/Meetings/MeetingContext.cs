namespace IxleLia.Domain.Meetings;

/// <summary>
/// Per-meeting configuration that flows from the live capture layer
/// through to the reporting pipeline. Template/language/model overrides
/// allow different meetings to produce different reports without changing global preferences.
/// </summary>
/// <param name="MeetingMode">Selected capture mode (online or physical meeting).</param>
/// <param name="Topic">User-supplied topic, may be empty.</param>
/// <param name="MiniPrompt">Free-text rolling context.</param>
/// <param name="OutputDirectory">Root folder where reports of this meeting are written.</param>
/// <param name="Provider">Provider configured to generate chunk summaries and consolidate the report.</param>
/// <param name="TranscriptFilePath">Full path to this meeting's txt transcript file.</param>
/// <param name="TranscriptText">Full transcript text.</param>
/// <param name="TemplateId">Built-in template id (e.g. "standup", "interview"). Defaults to "general".</param>
/// <param name="TemplateSystemPromptOverride">Optional template-specific system prompt override. Empty = use built-in.</param>
/// <param name="OutputLanguage">Optional BCP-47 language tag (e.g. "pt-BR", "es"). Empty = provider auto-detect.</param>
/// <param name="ModelOverride">Optional model identifier override. Empty = use provider profile default.</param>
/// <param name="UserNotes">User-typed notes for this session. Empty if user didn't type anything.</param>
public sealed record MeetingContext(
    MeetingMode MeetingMode,
    string Topic,
    string MiniPrompt,
    string OutputDirectory,
    AiProviderKind Provider,
    string TranscriptFilePath,
    string TranscriptText,
    string TemplateId = "general",
    string TemplateSystemPromptOverride = "",
    string OutputLanguage = "",
    string ModelOverride = "",
    string UserNotes = "");
