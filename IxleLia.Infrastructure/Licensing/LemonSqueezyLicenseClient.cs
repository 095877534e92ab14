/*
 * Talks to the licence API's activate, validate and deactivate endpoints with form-encoded
 * requests and reads the JSON answer into one response shape. A refusal comes back as a response
 * with IsSuccess false and the server's error; a network failure surfaces as HttpRequestException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxleLia.Infrastructure.Licensing;

/// <summary>
/// All three calls go through PostAsync, and the only state kept is the HttpClient passed in, so
/// that client's timeout and handlers also apply to every licence request.
/// </summary>
public sealed class LemonSqueezyLicenseClient
{
    /// <summary>
    /// Each endpoint name is appended to this text, so the trailing slash matters: "activate"
    /// becomes ".../licenses/activate".
    /// </summary>
    private const string ApiBaseUrl = "https://api.lemonsqueezy.com/v1/licenses/";

    private readonly HttpClient _httpClient;

    public LemonSqueezyLicenseClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Activation names a new instance. Validate and deactivate instead take an instance id, such
    /// as the Instance.Id of an earlier reply.
    /// </summary>
    public Task<LicenseApiResponse> ActivateAsync(string licenseKey, string instanceName, CancellationToken cancellationToken = default)
        => PostAsync("activate", new() { ["license_key"] = licenseKey, ["instance_name"] = instanceName }, cancellationToken);

    public Task<LicenseApiResponse> ValidateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken = default)
        => PostAsync("validate", new() { ["license_key"] = licenseKey, ["instance_id"] = instanceId }, cancellationToken);

    public Task<LicenseApiResponse> DeactivateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken = default)
        => PostAsync("deactivate", new() { ["license_key"] = licenseKey, ["instance_id"] = instanceId }, cancellationToken);

    private async Task<LicenseApiResponse> PostAsync(string endpoint, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + endpoint)
        {
            Content = new FormUrlEncodedContent(form),
        };
        request.Headers.Accept.ParseAdd("application/json");
        // No status check is made here, so an error status does not throw and the body is still
        // read. This lets the server's own error text reach the caller.
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        LicenseApiResponse parsed;
        try
        {
            // A body of the JSON literal null deserializes to null and becomes an empty response.
            // An empty or non-JSON body throws JsonException instead.
            parsed = JsonSerializer.Deserialize<LicenseApiResponse>(body) ?? new LicenseApiResponse();
        }
        catch (JsonException)
        {
            // For example, an HTML error page with status 502 yields "Unexpected license server
            // reply (502).".
            parsed = new LicenseApiResponse { Error = $"Unexpected license server reply ({(int)response.StatusCode})." };
        }

        parsed.HttpStatus = (int)response.StatusCode;
        // Success needs both a 2xx status and no error text. A 200 reply carrying an "error"
        // field, or a 400 reply without one, both give IsSuccess false.
        parsed.IsSuccess = response.IsSuccessStatusCode && string.IsNullOrEmpty(parsed.Error);
        return parsed;
    }
}

/// <summary>
/// Default serializer options match names case-sensitively, so only the JsonPropertyName spellings
/// are read. The two JsonIgnore fields are never taken from the reply; PostAsync sets them after
/// parsing.
/// </summary>
public sealed class LicenseApiResponse
{
    [JsonIgnore] public bool IsSuccess { get; set; }
    [JsonIgnore] public int HttpStatus { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>
    /// Activated and Valid stay null when a reply lacks that field.
    /// </summary>
    [JsonPropertyName("activated")] public bool? Activated { get; set; }
    [JsonPropertyName("valid")] public bool? Valid { get; set; }
    [JsonPropertyName("license_key")] public LicenseKeyInfo? LicenseKey { get; set; }
    [JsonPropertyName("instance")] public LicenseInstanceInfo? Instance { get; set; }
    [JsonPropertyName("meta")] public LicenseMetaInfo? Meta { get; set; }
}

public sealed class LicenseKeyInfo
{
    [JsonPropertyName("status")] public string? Status { get; set; }
}

public sealed class LicenseInstanceInfo
{
    [JsonPropertyName("id")] public string? Id { get; set; }
}

public sealed class LicenseMetaInfo
{
    [JsonPropertyName("customer_email")] public string? CustomerEmail { get; set; }
    [JsonPropertyName("customer_name")] public string? CustomerName { get; set; }
    [JsonPropertyName("order_id")] public long? OrderId { get; set; }
}
