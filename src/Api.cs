/*
 * Sends JSON requests to one of several mirror hosts. Select probes each host's feature endpoint
 * through a separate short-timeout client and caches the first host that reports both required
 * flags; Json and Photo send every request to that host. Offline drops a failing host before
 * sign-in, so the next Select starts at the following mirror. Once a login reply brings a
 * well-formed session cookie, signedIn keeps the chosen host in place. Only the main client stores
 * cookies, so probes never send them.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Aldalix;

internal sealed class Api : IDisposable {
    internal const string Site = "https://api.ledgerapp.example/";
    internal const string Web = "https://www.ledgerapp.example/";
    internal const string ReleaseSite = "https://download.ledgerapp.example/";
    internal const string Gateway = "https://gateway.ledgerapp.example/";
    internal const string Downloads = "https://pages.ledgerapp.example/app/";
    static readonly Uri[] Sites = { new(Site), new(Web), new(Gateway) };
    /// <summary>
    /// Redirects and cookies are off here, so a redirect reaches callers as a 3xx reply that they
    /// reject; the constructor turns cookies back on only for the main client.
    /// </summary>
    static HttpClientHandler Handler() => new() {
        AllowAutoRedirect = false,
        UseDefaultCredentials = false,
        UseCookies = false,
        MaxRequestContentBufferSize = 2 * 1024 * 1024L
    };
    readonly HttpClient client;
    readonly HttpClient probes;
    /// <summary>
    /// Serialises Select so concurrent callers wait for one probe pass instead of probing hosts in
    /// parallel.
    /// </summary>
    readonly SemaphoreSlim selection = new(1, 1);
    readonly Uri[] sites;
    readonly CookieContainer cookies = new();
    Uri? selected;
    /// <summary>
    /// Index where the next probe pass starts; Offline moves it past a failing host and logout
    /// resets it to 0.
    /// </summary>
    int first;
    bool signedIn;

    /// <summary>
    /// The addresses in the environment variable name, separated by spaces or semicolons; the fixed
    /// list when it is unset or empty.
    /// </summary>
    internal static Uri[] Addresses(string name, Uri[] fixedSites) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } addresses ? Array.ConvertAll(addresses.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries), x => new Uri(x)) : fixedSites;

    internal Api() {
        // ALDALIX_API, when set, replaces the mirror list with its addresses.
        sites = Addresses("ALDALIX_API", Sites);
        var handler = Handler();
        handler.UseCookies = true;
        handler.CookieContainer = cookies;
        client = new(handler) {
            Timeout = TimeSpan.FromSeconds(25),
            MaxResponseContentBufferSize = 32 * 1024 * 1024
        };
        probes = new(Handler()) { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 16 * 1024 };
    }

    public void Dispose() { probes.Dispose(); client.Dispose(); }
    static bool IsJson(HttpResponseMessage response) => response.Content != null && response.Content.Headers.ContentType != null && string.Equals(response.Content.Headers.ContentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any failure counts as not ready rather than throwing: a timeout, a non-200 status, a
    /// non-JSON body or a missing flag.
    /// </summary>
    async Task<bool> Ready(Uri site) {
        try {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(site, "api/features"));
            request.Headers.CacheControl = new() { NoCache = true };
            using var response = await probes.SendAsync(request).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK || !IsJson(response)) return false;
            var decoded = J.Codec().DeserializeObject(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return J.Flag(decoded, "independentStores") && J.Flag(decoded, "inviteRegistration");
        } catch (Exception) {
            return false;
        }
    }

    async Task<Uri> Select() {
        await selection.WaitAsync().ConfigureAwait(false);
        try {
            if (selected != null) return selected;
            for (var ordinal = 0; ordinal < sites.Length; ordinal++) {
                // The order wraps around from first, e.g. with three hosts and first = 1 the order
                // is sites[1], sites[2], sites[0].
                var candidate = sites[(first + ordinal) % sites.Length];
                if (await Ready(candidate).ConfigureAwait(false)) return selected = candidate;
            }
            throw new Failure("暂时无法连接服务，请检查网络和系统时间后重试。", 0);
        } finally { selection.Release(); }
    }

    Failure Offline(Uri? site) {
        // This runs only before sign-in, and only if the failing host is still the chosen one. For
        // example, a failure on sites[2] sets first to (2 + 1) % 3 = 0 and clears the choice; once
        // signed in, the choice is kept.
        if (!signedIn && site == selected) {
            first = (Array.IndexOf(sites, site) + 1) % sites.Length;
            selected = null;
        }
        return new Failure(signedIn ? "未能确认操作，请先核对流水。网络持续异常时请重新登录。" : "连接中断，请重试。若刚提交了注册，请先尝试登录。", 0);
    }

    internal async Task<object?> Call(string route, object? payload = null) {
        // Only lowercase letters are accepted, so route cannot add slashes, dots or a query to the
        // path.
        if (!Regex.IsMatch(route, @"\A[a-z]+\z")) throw new ArgumentException();
        return await Json("api/" + route, payload == null ? null : new StringContent(J.Codec().Serialize(payload), Encoding.UTF8, "application/json")).ConfigureAwait(false);
    }

    async Task<object?> Json(string path, HttpContent? body) {
        Uri? site = null;
        Uri? url = null;
        try {
            site = await Select().ConfigureAwait(false);
            url = new Uri(site, path);
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = body };
            using var response = await client.SendAsync(request).ConfigureAwait(false);
            // Because redirects are not followed, a 3xx reply, or any reply that is not JSON, is
            // treated as a lost connection.
            if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 || !IsJson(response)) throw Offline(site);
            var serializer = J.Codec();
            var decoded = serializer.DeserializeObject(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!response.IsSuccessStatusCode) {
                // Before sign-in a 5xx counts as offline, so the next call tries another mirror.
                // After sign-in, the server's error text (or a fallback) is raised with the status
                // and the decoded body.
                if ((int)response.StatusCode >= 500 && !signedIn) throw Offline(site);
                throw new Failure(J.Or(J.Text(decoded, "error"), "服务器暂时无法处理这次请求。"), (int)response.StatusCode, decoded);
            }
            // A JSON null body is also treated as a lost connection.
            if (decoded == null) throw Offline(site);
            if (path == "api/login" && J.Flag(decoded, "authenticated")) {
                var cookie = cookies.GetCookies(url)["ledger_session"];
                // Login counts only if the reply also set a session cookie of exactly 64 lowercase
                // hex characters.
                if (cookie == null || !Regex.IsMatch(cookie.Value, @"\A[a-f0-9]{64}\z")) throw Offline(site);
                signedIn = true;
            }
            // Logout or a password change clears sign-in and the chosen host, and restarts probing
            // from the first mirror.
            if (path == "api/logout" || path == "api/password") { signedIn = false; selected = null; first = 0; }
            return decoded;
        } catch (Failure) {
            throw;
        } catch (Exception) {
            throw Offline(site);
        } finally {
            // The body is disposed here on every path, so Upload's content cannot be sent again.
            body?.Dispose();
        }
    }

    static string PictureUrl(string name) => "api/picture?name=" + Uri.EscapeDataString(name);

    internal async Task<byte[]?> Photo(string name) {
        var site = await Select().ConfigureAwait(false);
        using var response = await client.GetAsync(new Uri(site, PictureUrl(name))).ConfigureAwait(false);
        // Only JPEG, PNG or WebP replies are accepted; any other reply returns null rather than
        // throwing.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType == null || !Regex.IsMatch(response.Content.Headers.ContentType.MediaType, @"\Aimage/(jpeg|png|webp)\z", RegexOptions.IgnoreCase)) return null;
        var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        // Images over 1048576 bytes (1 MiB) are also discarded as null.
        return data.Length <= 1048576 ? data : null;
    }

    internal async Task Upload(string name, byte[] jpg) {
        var content = new ByteArrayContent(jpg);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        // A non-null body makes Json use POST, so the upload goes to the same picture path as
        // Photo's GET.
        await Json(PictureUrl(name), content).ConfigureAwait(false);
    }
}
