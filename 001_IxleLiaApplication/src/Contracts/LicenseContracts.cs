/*
 * Immutable records carry a licence activation request and its outcome, whose ErrorMessage may be
 * null.
 */
using IxleLia.Domain.Licensing;

namespace IxleLia.Application.Contracts;

public sealed record LicenseActivationRequest(string LicenseKey, string InstanceName);

public sealed record LicenseActivationResult(bool Success, LicenseStatus Status, string? ErrorMessage);
