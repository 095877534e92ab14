/*
 * Immutable records carry the app's licensing state, a stored trial with its usage counters, and a
 * trial grant stamped with server time.
 */
namespace IxleLia.Domain.Licensing;

/// <summary>
/// The four trailing trial counters default to zero, so a status built without them reports zero
/// usage and zero limits.
/// </summary>
public sealed record LicenseStatus(
    LicenseState State,
    DateTimeOffset? TrialStartedUtc,
    DateTimeOffset? TrialExpiresUtc,
    int TrialDaysRemaining,
    string? LicenseCustomerEmail,
    string? LicenseCustomerName,
    string? OrderId,
    string? InstanceId,
    DateTimeOffset? LastValidatedUtc,
    string? Message,
    int TrialReportsUsed = 0,
    int TrialReportsLimit = 0,
    double TrialMinutesUsed = 0,
    double TrialMinuteLimit = 0)
{
    /// <summary>
    /// Only Licensed and Trial count as usable; any other LicenseState value, including ones added
    /// later, yields false.
    /// </summary>
    public bool IsUsable => State is LicenseState.Licensed or LicenseState.Trial;
}

/// <summary>
/// Reports and meeting minutes used both start at zero, and the record pins them to one device
/// fingerprint.
/// </summary>
public sealed record TrialRecord(
    DateTimeOffset StartedUtc,
    DateTimeOffset ExpiresUtc,
    DateTimeOffset LastSeenUtc,
    string DeviceFingerprint,
    int ReportsUsed = 0,
    double MeetingMinutesUsed = 0);

/// <summary>
/// Status is plain text, and ServerUtc is a separate timestamp from StartedUtc and ExpiresUtc.
/// </summary>
public sealed record TrialGrant(
    string Status,
    DateTimeOffset StartedUtc,
    DateTimeOffset ExpiresUtc,
    DateTimeOffset ServerUtc);
