/*
 * Exercises the update checker, the update installer and the telemetry service directly, each
 * against a LicensingTests.Listener whose handler picks status and body and whose Requests list is
 * checked afterwards. The checker compares the feed's version with the running one, the installer
 * downloads and verifies the artifact while reporting stages through IProgress, and the telemetry
 * service keeps its opt-in and install id in a LicensingTests.Vault that separate service
 * instances share.
 */
using System.Reflection;
using System.Text.Json;
using IxleLia.Application.Contracts;
using IxleLia.Infrastructure.Telemetry;
using IxleLia.Infrastructure.Updates;
using Xunit;
using Listener = IxleLia.Tests.LicensingTests.Listener;

namespace IxleLia.Tests;

[Collection(EnvironmentCollection.Name)]
public class UpdatesTelemetryTests
{
    private static string Feed(string version) => JsonSerializer.Serialize(new
    {
        version,
        url = "https://example.invalid/release",
        notes = "Fixes.",
        artifact = new { url = "https://example.invalid/files/update.zip", sha256 = "AB12" },
    });

    [Fact]
    public async Task Update_is_reported_only_when_the_feed_is_newer()
    {
        // Compared against the entry assembly's version, or 0.0.0 when there is none; ToString(3)
        // keeps major.minor.build to match the feed's form.
        var running = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        var feedVersion = running.ToString(3);
        using var server = new Listener((path, _) => path == "/updates/latest.json" ? (200, Feed(feedVersion)) : (404, ""));
        using var client = server.CreateClient();
        var checker = new WebsiteUpdateChecker(client);

        // An equal version is not newer, so no update is reported.
        Assert.Null(await checker.CheckForUpdateAsync());

        // One major version up is newer whatever the minor and build parts.
        feedVersion = $"{running.Major + 1}.0.0";
        var update = await checker.CheckForUpdateAsync();

        Assert.NotNull(update);
        Assert.Equal((feedVersion, "https://example.invalid/release"), (update.LatestVersion, update.ReleaseUrl));
        Assert.Equal(new UpdateArtifact("https://example.invalid/files/update.zip", "AB12"), update.Artifact);
    }

    [Fact]
    public async Task Download_with_a_wrong_checksum_is_refused()
    {
        using var server = new Listener((_, _) => (200, new byte[] { 1, 2, 3, 4 }));
        using var client = server.CreateClient();
        var stages = new List<UpdateStage>();

        // The expected checksum is 64 zeros, which the 4 bytes 1, 2, 3, 4 cannot match, so an
        // error naming the checksum is expected and Installing is never reported.
        var error = await new UpdateInstaller(client).InstallAsync(
            new UpdateArtifact("https://example.invalid/files/update.zip", new string('0', 64)),
            new SyncProgress(p => stages.Add(p.Stage)));

        Assert.Contains("checksum", error);
        Assert.Equal("/files/update.zip", server.Requests.Single().Path);
        Assert.DoesNotContain(UpdateStage.Installing, stages);
    }

    [Fact]
    public async Task Ping_is_sent_only_after_opt_in()
    {
        using var server = new Listener((_, _) => (204, ""));
        using var client = server.CreateClient();
        var vault = new LicensingTests.Vault();
        var snapshot = AnonymousTelemetryService.BuildSnapshot(trialDay: 2, licensed: false);

        var telemetry = new AnonymousTelemetryService(client, vault);
        Assert.False(telemetry.IsEnabled);
        // Before opt-in PingAsync sends nothing at all.
        await telemetry.PingAsync(snapshot);
        Assert.Empty(server.Requests);

        await telemetry.SetEnabledAsync(true);
        // The choice survives a restart: a new service reads it from the vault.
        var restarted = new AnonymousTelemetryService(client, vault);
        Assert.True(restarted.IsEnabled);
        await restarted.PingAsync(snapshot);

        var ping = JsonDocument.Parse(server.Requests.Single().Body).RootElement;
        Assert.Equal("/api/telemetry", server.Requests.Single().Path);
        // The install id in the ping is the one the service stored in the vault.
        Assert.Equal(await vault.GetSecretAsync("telemetry_install_id"), ping.GetProperty("installId").GetString());
        Assert.Equal(2, ping.GetProperty("trialDay").GetInt32());
    }

    /// <summary>
    /// Calls the callback at once on the reporting thread, unlike Progress&lt;T&gt;, so every stage
    /// is in the list by the time InstallAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}
