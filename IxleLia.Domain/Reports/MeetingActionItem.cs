/*
 * Immutable task entry where Owner and DueDate may be null; DueDate is kept as text and never
 * parsed.
 */
namespace IxleLia.Domain.Reports;

public sealed record MeetingActionItem(
    string Task,
    string? Owner,
    string? DueDate);
