/*
 * The one setting that points the program's outside calls at another host: when the environment
 * variable IXLELIA_SERVICE_BASE_URL holds an absolute URL, every request keeps its path and query
 * and goes to that scheme, host and port instead. Unset, requests go where they were addressed.
 */
namespace IxleLia.Infrastructure.Http;

public sealed class ServiceBaseUrlHandler : DelegatingHandler
{
    public const string VariableName = "IXLELIA_SERVICE_BASE_URL";

    private readonly Uri? _baseUrl;

    public ServiceBaseUrlHandler()
        : base(new HttpClientHandler())
    {
        var value = Environment.GetEnvironmentVariable(VariableName);
        _baseUrl = Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>An HttpClient whose requests follow the setting.</summary>
    public static HttpClient CreateClient(TimeSpan timeout) => new(new ServiceBaseUrlHandler()) { Timeout = timeout };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (_baseUrl is not null && request.RequestUri is { IsAbsoluteUri: true } target)
        {
            request.RequestUri = new UriBuilder(target)
            {
                Scheme = _baseUrl.Scheme,
                Host = _baseUrl.Host,
                Port = _baseUrl.Port,
            }.Uri;
        }

        return base.SendAsync(request, cancellationToken);
    }
}
