/*
 * Immutable records carry a schema-bound AI generation request and a meeting processing request,
 * and each carries its own API key.
 */
using IxleLia.Domain.Meetings;

namespace IxleLia.Application.Contracts;

public sealed record StructuredGenerationRequest(
    string SystemInstruction,
    string UserPrompt,
    string JsonSchema,
    string SchemaName,
    string ApiKey,
    double Temperature,
    string? Model = null);

public sealed record MeetingProcessingRequest(
    MeetingContext Context,
    string ApiKey);
