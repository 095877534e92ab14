/*
 * Immutable records carry a licence activation request and its outcome, whose ErrorMessage may be
 * null.
 */
using IxleLia.Domain.Licensing;

namespace IxleLia.Application.Contracts;

public sealed record LicenseActivationRequest(string LicenseKey, string InstanceName);

public sealed record LicenseActivationResult(bool Success, LicenseStatus Status, string? ErrorMessage = null);

public interface ILicenseService
{
    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<LicenseStatus> RefreshAsync(CancellationToken cancellationToken = default);
    Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default);
    Task<LicenseStatus> DeactivateAsync(CancellationToken cancellationToken = default);
    Task<LicenseStatus> RecordTrialUsageAsync(int usedReports, double usedAudioMinutes, CancellationToken cancellationToken = default);
    Task<LicenseStatus> StartOrResumeTrialAsync(CancellationToken cancellationToken = default);
}

public interface ITrialServer
{
    /// <summary>Null when the server grants nothing or cannot be reached.</summary>
    Task<TrialGrant?> StartTrialAsync(CancellationToken cancellationToken = default);
}
