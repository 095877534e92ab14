namespace IxleLia.Domain.Licensing;

using System;

/// <summary>
/// Activation details of a license on one instance.
/// </summary>
public sealed record LicenseRecord(
    string LicenseKey,
    string InstanceId,
    string InstanceName,
    string CustomerEmail,
    string CustomerName,
    string OrderId,
    DateTimeOffset ActivatedUtc,
    DateTimeOffset LastValidatedUtc,
    DateTimeOffset? OfflineGraceUntilUtc);
