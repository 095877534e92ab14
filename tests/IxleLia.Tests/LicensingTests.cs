/*
 * Tests the licence service's trial, activation and offline-grace paths against a loopback HTTP
 * listener, using an in-memory secret vault and a settable clock. Service builds a new service for
 * every call, sharing only the vault, the temporary trial directory and the clock. Anything a
 * later call sees must therefore have been persisted through those objects. The Listener records
 * each request's path and body, so tests can assert which endpoints were or were not called. The
 * temporary directory is deleted recursively in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Licensing;
using IxleLia.Infrastructure.Http;
using IxleLia.Infrastructure.Licensing;
using Xunit;

namespace IxleLia.Tests;

/// <summary>
/// ClientFor writes the service base-URL environment variable, so these tests join the collection
/// that xunit runs apart from every other test.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public class LicensingTests : IDisposable
{
    /// <summary>
    /// Each test moves _clock.Now relative to this instant, so trial day counts are fixed numbers:
    /// two days later leaves 7 - 2 = 5 days.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// xunit creates one instance per test, so each test gets its own trial directory, and Dispose
    /// removes it afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixlelia-lic-").FullName;
    private readonly Vault _vault = new();
    private readonly Clock _clock = new() { Now = T0 };

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The same HttpClient serves both the licence client and the trial-server client, so one
    /// Listener sees every request; "1.0.0" is passed to TrialServerClient as given.
    /// </summary>
    private ILicenseService Service(HttpClient client) => new LicenseService(
        _vault, new TrialStateStore(_dir), new LemonSqueezyLicenseClient(client), new TrialServerClient(client, "1.0.0"), _clock);

    [Fact]
    public async Task Local_trial_starts_resumes_is_charged_and_expires()
    {
        // The trial server grants nothing here, so the local seven-day trial applies.
        using var server = new Listener((_, _) => (404, "{}"));
        using var client = server.CreateClient();

        var started = await Service(client).StartOrResumeTrialAsync();
        Assert.Equal((LicenseState.Trial, 7), (started.State, started.TrialDaysRemaining));
        // The start request is still sent even though the 404 reply leads to the local trial.
        Assert.Contains(server.Requests, r => r.Path == "/api/trial/start");

        _clock.Now = T0.AddDays(2);
        var resumed = await Service(client).StartOrResumeTrialAsync();
        // TrialStartedUtc still equals T0 after two days, so the stored trial was resumed, not
        // restarted.
        Assert.Equal((LicenseState.Trial, 5, T0), (resumed.State, resumed.TrialDaysRemaining, resumed.TrialStartedUtc));

        // One report and 30 minutes are recorded by one service instance and read back by another,
        // which shows the usage is stored, not held in memory.
        await Service(client).RecordTrialUsageAsync(1, 30);
        var charged = await Service(client).GetStatusAsync();
        Assert.Equal((1, 30.0), (charged.TrialReportsUsed, charged.TrialMinutesUsed));

        _clock.Now = T0.AddDays(7);
        // At T0 + 7 days no days remain, and the state becomes TrialExpired.
        Assert.Equal(LicenseState.TrialExpired, (await Service(client).StartOrResumeTrialAsync()).State);

        // A reinstall (trial file gone) does not hand out a second trial.
        await new TrialStateStore(_dir).DeleteAsync();
        // Only IsUsable is checked, so any state that is not usable passes here.
        Assert.False((await Service(client).StartOrResumeTrialAsync()).IsUsable);
    }

    [Fact]
    public async Task Trial_server_grant_decides_the_trial()
    {
        // The grant places start nine days and expiry two days before the server time T0, so the
        // service must follow the grant rather than the local seven-day count.
        var grant = new { status = "expired", startedUtc = T0.AddDays(-9), expiresUtc = T0.AddDays(-2), serverUtc = T0 };
        using var server = new Listener((_, _) => (200, JsonSerializer.Serialize(grant)));
        using var client = server.CreateClient();

        var status = await Service(client).StartOrResumeTrialAsync();

        Assert.Equal(LicenseState.TrialExpired, status.State);
        // Single also proves that only one request was made.
        Assert.Contains("machineId", server.Requests.Single().Body);
    }

    [Fact]
    public async Task Refused_activation_leaves_the_user_in_trial()
    {
        // Only the activate path refuses; every other path gets 404, so StartOrResumeTrialAsync
        // falls back to a local trial first.
        using var server = new Listener((path, _) => path == "/v1/licenses/activate"
            ? (400, """{"activated":false,"error":"license_key not found."}""")
            : (404, "{}"));
        using var client = server.CreateClient();
        var service = Service(client);
        await service.StartOrResumeTrialAsync();

        // A key made only of spaces fails locally, and the next assertion shows no activation
        // request reached the server.
        Assert.False((await service.ActivateAsync(new LicenseActivationRequest("  ", "pc"))).Success);
        Assert.DoesNotContain(server.Requests, r => r.Path == "/v1/licenses/activate");

        // The key is sent with surrounding spaces; the recorded body below shows it trimmed and
        // form-encoded together with the instance name.
        var result = await service.ActivateAsync(new LicenseActivationRequest(" KEY-1 ", "pc"));

        Assert.False(result.Success);
        // The error message is the server's "error" field, passed through unchanged.
        Assert.Equal("license_key not found.", result.ErrorMessage);
        Assert.Equal("license_key=KEY-1&instance_name=pc", server.Requests.Single(r => r.Path == "/v1/licenses/activate").Body);
        // A refused activation leaves the earlier trial in force.
        Assert.Equal(LicenseState.Trial, (await service.GetStatusAsync()).State);
    }

    [Fact]
    public async Task Unreachable_licence_server_takes_the_offline_grace_path()
    {
        // A licence activated and last validated at T0, as an earlier run stored it.
        var record = new LicenseRecord("KEY-1", "inst-1", "pc", "a@b.c", "A", "7", T0, T0, T0.AddDays(14));
        // The record is serialized with camelCase property names and stored under "license_record"
        // in the shared vault.
        await _vault.StoreSecretAsync("license_record",
            JsonSerializer.Serialize(record, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        // Every request made through this client fails to connect, so RefreshAsync cannot reach
        // the licence server.
        using var client = Listener.UnreachableClient();

        // Ten days after the last validation, with no server reachable, the licence still reads as
        // Licensed and the message starts with "Offline mode".
        _clock.Now = T0.AddDays(10);
        var offline = await Service(client).RefreshAsync();
        Assert.Equal(LicenseState.Licensed, offline.State);
        Assert.StartsWith("Offline mode", offline.Message);

        // Past T0 + 14 days the same offline refresh yields Invalid.
        _clock.Now = T0.AddDays(15);
        Assert.Equal(LicenseState.Invalid, (await Service(client).RefreshAsync()).State);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so every time the service reads comes from Now, which tests
    /// set directly.
    /// </summary>
    internal sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }
        public override DateTimeOffset GetUtcNow() => Now;
    }

    internal sealed class Vault : ISecretVault
    {
        /// <summary>
        /// All access to the dictionary goes through a lock on it, because the service's async
        /// calls may continue on other threads.
        /// </summary>
        private readonly Dictionary<string, string> _secrets = new();

        public Task<string?> GetSecretAsync(string name, CancellationToken cancellationToken = default)
        {
            lock (_secrets) return Task.FromResult(_secrets.GetValueOrDefault(name));
        }

        public Task StoreSecretAsync(string name, string value, CancellationToken cancellationToken = default)
        {
            lock (_secrets)
            {
                // An empty value removes the entry, so reading it back gives null, the same as a
                // name never stored.
                if (value.Length == 0) _secrets.Remove(name); else _secrets[name] = value;
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>Loopback HTTP server: answers each request from (path, body) and records it.</summary>
    internal sealed class Listener : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// The body the delegate returns may be a byte array or a string; ServeAsync encodes a
        /// string as UTF-8.
        /// </summary>
        private readonly Func<string, string, (int Status, object Body)> _respond;
        private readonly List<(string Path, string Body)> _requests = new();

        public Listener(Func<string, string, (int Status, object Body)> respond)
        {
            _respond = respond;
            // A free port is found before the listener starts, and the prefix must end in "/" for
            // HttpListener.
            BaseUrl = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serve loop runs in the background and is not awaited; it ends when Dispose
            // closes the listener.
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        public IReadOnlyList<(string Path, string Body)> Requests
        {
            // Returns a copy made under the lock, so a test can enumerate it while the serve loop
            // keeps appending.
            get { lock (_requests) return _requests.ToList(); }
        }

        /// <summary>A client whose requests all go to this server, as the program's setting makes them.</summary>
        public HttpClient CreateClient() => ClientFor(BaseUrl);

        /// <summary>A client pointed at a loopback port nothing listens on.</summary>
        public static HttpClient UnreachableClient() => ClientFor($"http://127.0.0.1:{FreePort()}/");

        private static HttpClient ClientFor(string baseUrl)
        {
            // The variable is set only while the client is built and is cleared to null in
            // finally, not restored to an earlier value.
            Environment.SetEnvironmentVariable(ServiceBaseUrlHandler.VariableName, baseUrl);
            try { return ServiceBaseUrlHandler.CreateClient(TimeSpan.FromSeconds(10)); }
            finally { Environment.SetEnvironmentVariable(ServiceBaseUrlHandler.VariableName, null); }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS choose a free port; disposing the probe releases it, so in
            // UnreachableClient nothing is listening there.
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                var path = context.Request.Url!.AbsolutePath;
                // The whole body is read as text and recorded before _respond runs, so Requests
                // holds it whatever the reply.
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                lock (_requests) _requests.Add((path, body));
                var (status, reply) = _respond(path, body);
                var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes((string)reply);
                context.Response.StatusCode = status;
                // The length is set before writing, so the reply goes out with a Content-Length
                // header.
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
