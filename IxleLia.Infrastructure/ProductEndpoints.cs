/*
 * The product's own web addresses, each kept once here: the trial endpoint, the update feed, the
 * telemetry endpoint and the pages the program opens in the browser. The licence API's address
 * stays with its client. IXLELIA_SERVICE_BASE_URL redirects the requests (ServiceBaseUrlHandler).
 */
namespace IxleLia.Infrastructure;

public static class ProductEndpoints
{
    /// <summary>POST: starts or resumes this machine's trial and answers with its grant.</summary>
    public const string TrialStart = "https://ixlelia.app/api/trial/start";

    /// <summary>GET: the newest release as JSON (version, url, notes, artifact {url, sha256}).</summary>
    public const string UpdateFeed = "https://ixlelia.app/updates/latest.json";

    /// <summary>POST: one anonymous usage ping as JSON.</summary>
    public const string Telemetry = "https://ixlelia.app/api/telemetry";

    /// <summary>Browser page with the current downloads.</summary>
    public const string DownloadPage = "https://ixlelia.app/download";

    /// <summary>Browser page where a licence is bought.</summary>
    public const string PurchasePage = "https://ixlelia.app/buy";
}
