/*
 * Anonymous usage ping, off until the user opts in. The choice and a random install id are kept in
 * the secret vault; a ping carries only that id, the app version, the OS, the trial day and
 * whether the copy is licensed, and is sent only while the user has opted in.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using IxleLia.Application.Contracts;

namespace IxleLia.Infrastructure.Telemetry;

public sealed class AnonymousTelemetryService : ITelemetryService
{
    private const string EnabledSecretName = "telemetry_enabled";
    private const string InstallIdSecretName = "telemetry_install_id";

    private readonly HttpClient _httpClient;
    private readonly ISecretVault _secretVault;
    private bool _enabled;

    public AnonymousTelemetryService(HttpClient httpClient, ISecretVault secretVault)
    {
        _httpClient = httpClient;
        _secretVault = secretVault;
        // Read once here, off the caller's context, because IsEnabled is read synchronously by the
        // view model's constructor.
        _enabled = Task.Run(() => secretVault.GetSecretAsync(EnabledSecretName)).GetAwaiter().GetResult() == "true";
    }

    public bool IsEnabled => _enabled;

    public async Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        _enabled = enabled;
        // An empty value removes the entry, which reads as off.
        await _secretVault.StoreSecretAsync(EnabledSecretName, enabled ? "true" : string.Empty, cancellationToken);
    }

    public async Task PingAsync(TelemetrySnapshot snapshot, CancellationToken cancellationToken = default)
    {
        if (!_enabled)
        {
            return;
        }

        var installId = await _secretVault.GetSecretAsync(InstallIdSecretName, cancellationToken);
        if (string.IsNullOrWhiteSpace(installId))
        {
            installId = Guid.NewGuid().ToString("N");
            await _secretVault.StoreSecretAsync(InstallIdSecretName, installId, cancellationToken);
        }

        using var response = await _httpClient.PostAsJsonAsync(
            ProductEndpoints.Telemetry,
            new { installId, snapshot.AppVersion, snapshot.Os, snapshot.TrialDay, snapshot.Licensed },
            cancellationToken);
    }

    /// <summary>The running program's version (major.minor.build) and OS, with the given usage state.</summary>
    public static TelemetrySnapshot BuildSnapshot(int trialDay, bool licensed) => new(
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0",
        RuntimeInformation.OSDescription,
        trialDay,
        licensed);
}
