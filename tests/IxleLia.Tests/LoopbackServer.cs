/*
 * A loopback HTTP server a test runs for itself, so no test reaches an outside host. It records
 * every request (method, raw path with query, headers, body) and answers each with a function of
 * the request. CreateClient builds a client the way the composition does, through
 * ServiceBaseUrlHandler with IXLELIA_SERVICE_BASE_URL pointing here. Tests that set process
 * environment variables join EnvironmentCollection, which xunit runs apart from every other test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxleLia.Infrastructure.Http;
using Xunit;

namespace IxleLia.Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "Environment";
}

public sealed record LoopbackRequest(string Method, string Path, IReadOnlyDictionary<string, string> Headers, byte[] Body)
{
    public string BodyText => Encoding.UTF8.GetString(Body);
}

public sealed record LoopbackResponse(int StatusCode, byte[] Body, string ContentType = "application/json")
{
    public static LoopbackResponse Json(string json, int statusCode = 200) => new(statusCode, Encoding.UTF8.GetBytes(json));
}

public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<LoopbackRequest, LoopbackResponse> _respond;
    private readonly List<LoopbackRequest> _requests = new();

    public LoopbackServer(Func<LoopbackRequest, LoopbackResponse> respond)
    {
        _respond = respond;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseUrl { get; }

    public IReadOnlyList<LoopbackRequest> Requests
    {
        get { lock (_requests) return _requests.ToArray(); }
    }

    /// <summary>Sets IXLELIA_SERVICE_BASE_URL here while the client is made, then restores it.</summary>
    public HttpClient CreateClient()
    {
        var previous = Environment.GetEnvironmentVariable(ServiceBaseUrlHandler.VariableName);
        Environment.SetEnvironmentVariable(ServiceBaseUrlHandler.VariableName, BaseUrl);
        try
        {
            return ServiceBaseUrlHandler.CreateClient(TimeSpan.FromSeconds(30));
        }
        finally
        {
            Environment.SetEnvironmentVariable(ServiceBaseUrlHandler.VariableName, previous);
        }
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return; // the listener was closed
            }

            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var headers = context.Request.Headers;
            var request = new LoopbackRequest(
                context.Request.HttpMethod,
                context.Request.RawUrl ?? "/",
                headers.AllKeys.ToDictionary(k => k!, k => headers[k]!, StringComparer.OrdinalIgnoreCase),
                body.ToArray());
            lock (_requests) _requests.Add(request);

            LoopbackResponse response;
            try
            {
                response = _respond(request);
            }
            catch (Exception ex)
            {
                response = new LoopbackResponse(500, Encoding.UTF8.GetBytes(ex.ToString()), "text/plain");
            }

            context.Response.StatusCode = response.StatusCode;
            context.Response.ContentType = response.ContentType;
            await context.Response.OutputStream.WriteAsync(response.Body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
