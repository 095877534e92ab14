/*
 * Asks the product's trial endpoint to start or resume this machine's trial. The machine is named
 * by a hash of its host and user names, never by the names themselves. Any refusal, unreadable
 * answer, timeout or network failure yields no grant, so the local trial rules apply.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Licensing;

namespace IxleLia.Infrastructure.Licensing;

public sealed class TrialServerClient : ITrialServer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string _appVersion;

    public TrialServerClient(HttpClient httpClient, string appVersion)
    {
        _httpClient = httpClient;
        _appVersion = appVersion;
    }

    public async Task<TrialGrant?> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        var machineId = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}"))).ToLowerInvariant();
        try
        {
            using var response = await _httpClient.PostAsJsonAsync(
                ProductEndpoints.TrialStart, new { machineId, appVersion = _appVersion }, JsonOptions, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            var grant = await response.Content.ReadFromJsonAsync<TrialGrant>(JsonOptions, cancellationToken);
            // Only a live or an ended trial is a grant; any other status is a refusal.
            return grant is { Status: "active" or "expired" } ? grant : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        {
            return null;
        }
    }
}
