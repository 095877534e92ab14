/*
 * Reads the product's update feed, a JSON object such as
 *   {"version":"1.5.0","url":"<release page>","notes":"...","artifact":{"url":"<zip>","sha256":"<hex>"}}
 * and reports it only when its version is newer than the running program's (the entry assembly's
 * major.minor.build). The artifact is optional: without one, only the release page is offered.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using IxleLia.Application.Contracts;

namespace IxleLia.Infrastructure.Updates;

public sealed class WebsiteUpdateChecker : IUpdateChecker
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public WebsiteUpdateChecker(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var feed = await _httpClient.GetFromJsonAsync<UpdateFeed>(ProductEndpoints.UpdateFeed, JsonOptions, cancellationToken);
        if (feed is null || !Version.TryParse(feed.Version?.TrimStart('v', 'V'), out var latest))
        {
            return null;
        }

        var current = Version.Parse(Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0");
        if (Normalize(latest) <= Normalize(current))
        {
            return null;
        }

        var artifact = string.IsNullOrWhiteSpace(feed.Artifact?.Url) || string.IsNullOrWhiteSpace(feed.Artifact.Sha256)
            ? null
            : new UpdateArtifact(feed.Artifact.Url, feed.Artifact.Sha256);
        return new UpdateInfo(feed.Version!, feed.Url ?? string.Empty, feed.Notes ?? string.Empty, artifact);
    }

    /// <summary>Missing parts count as 0, so 1.5 equals 1.5.0.0.</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private sealed record UpdateFeed(string? Version, string? Url, string? Notes, FeedArtifact? Artifact);

    private sealed record FeedArtifact(string? Url, string? Sha256);
}
