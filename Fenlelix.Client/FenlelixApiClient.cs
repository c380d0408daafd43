/*
 * Wraps the api-server's HTTP endpoints in typed async methods over one or two HttpClient
 * instances. Every non-streaming call goes through SendAsync, which serializes the body with
 * JsonCanon.Wire and turns a non-2xx answer into FenlelixApiException carrying the status code and
 * body text. GetAsync and PostAsync then read that response as JSON, while PostEmptyAsync discards
 * it. Register, login, pair, credential change and refresh store the returned session and pass its
 * token to SetToken, which writes the bearer and device-id headers onto each client. A second
 * client with no timeout exists only when the instance builds its own clients, and it serves the
 * event-hint stream.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Fenlelix.Contracts;

namespace Fenlelix.Client;

/// <summary>
/// Typed client for the api-server.
/// </summary>
public sealed class FenlelixApiClient : IDisposable
{
    /// <summary>
    /// Carries every request except the event stream; Dispose releases it only when _owns is true.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Null when a caller-supplied HttpClient is used, in which case EventHintsAsync falls back to
    /// _http and is bound by that client's timeout.
    /// </summary>
    private readonly HttpClient? _stream;
    /// <summary>
    /// Set to true only by the Uri constructor, after the chained constructor has set it to false.
    /// </summary>
    private readonly bool _owns;
    private string? _token;

    /// <summary>
    /// Starts as a random id and is replaced by SetDevice or by the register, login and pair
    /// requests, but it only reaches the headers on the next SetToken call.
    /// </summary>
    public Guid DeviceId { get; private set; } = Guid.NewGuid(); // sent on every authed call

    /// <summary>
    /// The caller keeps ownership of this client: Dispose never releases it, and the Accept header
    /// is added to its shared default headers.
    /// </summary>
    public FenlelixApiClient(HttpClient http)
    {
        _http = http;
        _owns = false;
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>Optional hook that supplies the message handler for created clients.</summary>
    public static Func<Uri, HttpMessageHandler>? HandlerFactory { get; set; }

    /// <summary>
    /// disposeHandler is true, so disposing the client also disposes the handler, including one
    /// returned by HandlerFactory.
    /// </summary>
    private static HttpClient NewClient(Uri baseAddress, TimeSpan timeout) =>
        new(HandlerFactory?.Invoke(baseAddress) ?? new HttpClientHandler(), disposeHandler: true)
        {
            BaseAddress = baseAddress,
            Timeout = timeout,
        };

    /// <summary>
    /// Chains to the HttpClient constructor so _http gets the JSON Accept header; _stream does not,
    /// so EventHintsAsync sets Accept on each request.
    /// </summary>
    public FenlelixApiClient(Uri baseAddress) : this(NewClient(baseAddress, TimeSpan.FromSeconds(30)))
    {
        _owns = true;
        // SSE needs an open-ended read; 30 s would tear down the idle stream.
        _stream = NewClient(baseAddress, Timeout.InfiniteTimeSpan);
    }

    public Uri? BaseAddress => _http.BaseAddress;
    public string? Token => _token;
    public AuthResponse? Session { get; private set; }

    /// <summary>
    /// Seeds the device id sent with authed calls, so an app can keep a
    /// stable id per profile across launches.
    /// </summary>
    public void SetDevice(Guid deviceId) => DeviceId = deviceId;

    /// <summary>
    /// A null or empty token clears Authorization. X-Device-Id is removed before it is re-added so
    /// repeated calls never stack values, and it is left off when DeviceId is Guid.Empty.
    /// </summary>
    public void SetToken(string? token)
    {
        _token = token;
        // Both clients are updated so the event stream authenticates the same way as ordinary
        // calls.
        foreach (var c in _stream is null ? new[] { _http } : new[] { _http, _stream })
        {
            c.DefaultRequestHeaders.Authorization =
                string.IsNullOrEmpty(token) ? null : new("Bearer", token);
            c.DefaultRequestHeaders.Remove("X-Device-Id");
            if (DeviceId != Guid.Empty)
                c.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", DeviceId.ToString("D"));
        }
    }

    /// <summary>
    /// Cheap transport probe (GET health). False on a non-2xx answer or when
    /// the endpoint cannot be reached.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        // A cancelled ct surfaces as TaskCanceledException and is caught too, so cancellation
        // yields false instead of throwing.
        try
        {
            using var res = await _http.GetAsync("health", ct);
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stream-wide change counter (SSE hint channel). Yields the number carried
    /// on each `data:` line. NEVER a detail — UIs refetch. Ends when the server
    /// closes the stream or the token is cancelled.
    /// </summary>
    public async IAsyncEnumerable<long> EventHintsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // This request bypasses SendAsync so it can use the stream client and stop reading at the
        // headers.
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/nw/events");
        req.Headers.Accept.ParseAdd("text/event-stream");
        var http = _stream ?? _http;
        // ResponseHeadersRead returns as soon as headers arrive instead of buffering a body that
        // never ends.
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // The error body is read before throwing, so the exception matches those thrown by
        // SendAsync.
        if (!res.IsSuccessStatusCode)
        {
            var err = await res.Content.ReadAsStringAsync(ct);
            throw new FenlelixApiException((int)res.StatusCode, err);
        }
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        // Lines that are not data lines, such as blanks or event names, are skipped, as are values
        // that do not parse. For example, "data: 42" becomes " 42" after the five-character
        // prefix, is trimmed, and yields 42.
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null) yield break; // server closed the stream
            if (line.StartsWith("data:", StringComparison.Ordinal)
                && long.TryParse(line[5..].Trim(), out var n))
            {
                yield return n;
            }
        }
    }

    /// <summary>
    /// UX-only session-expiry label — never an authorization decision.
    /// Reads the `exp` claim from the (unverified) JWT payload purely to show
    /// "signed in, expires …"; authorization is the server's job. A bad token
    /// yields null.
    /// </summary>
    public static DateTime? TokenExpiry(string? token)
    {
        // Only the middle segment of the token is read; no signature is checked.
        if (string.IsNullOrEmpty(token)) return null;
        var parts = token.Split('.');
        if (parts.Length < 2) return null;
        try
        {
            // Maps base64url characters to standard base64 so Convert.FromBase64String accepts
            // them.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads the length up to a multiple of 4. For example, a length of 10 gets (4 - 2) % 4
            // = 2 '=' characters, giving 12, while a length of 12 gets (4 - 0) % 4 = 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            if (!doc.RootElement.TryGetProperty("exp", out var exp)) return null;
            // exp is read as Unix seconds and returned as a UTC DateTime.
            return DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()).UtcDateTime;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    /// <summary>
    /// No headers are added here beyond whatever the clients already carry.
    /// </summary>
    public Task<SignupStatusResponse> SignupStatusAsync(CancellationToken ct = default) =>
        GetAsync<SignupStatusResponse>("api/auth/signup-status", ct);

    public async Task<AuthResponse> RegisterAsync(RegisterRequest request, CancellationToken ct = default)
    {
        // DeviceId is set before the call so that ApplyAuth's SetToken writes this id. If the call
        // throws, DeviceId has still changed while the headers keep the old value.
        DeviceId = request.DeviceId;
        var auth = await PostAsync<AuthResponse>("api/auth/register", request, ct);
        ApplyAuth(auth);
        return auth;
    }

    public async Task<AuthResponse> LoginAsync(LoginRequest request, CancellationToken ct = default)
    {
        // Same ordering as registration: the request's device id is set before the call so the new
        // session headers carry it.
        DeviceId = request.DeviceId;
        var auth = await PostAsync<AuthResponse>("api/auth/login", request, ct);
        ApplyAuth(auth);
        return auth;
    }

    // Pairing.
    public Task<PairingCodeResponse> CreatePairingCodeAsync(CancellationToken ct = default) =>
        PostAsync<PairingCodeResponse>("api/auth/pairing", new { }, ct);

    public async Task<AuthResponse> PairAsync(PairClaimRequest request, CancellationToken ct = default)
    {
        // Same ordering as login: DeviceId is taken from the request before the call so the paired
        // session's headers use it.
        DeviceId = request.DeviceId;
        var auth = await PostAsync<AuthResponse>("api/auth/pair", request, ct);
        ApplyAuth(auth);
        return auth;
    }

    /// <summary>
    /// Settings change-credentials: rename and/or password change; the
    /// returned session is applied.
    /// </summary>
    public async Task<AuthResponse> ChangeCredentialsAsync(
        ChangeCredentialsRequest request, CancellationToken ct = default)
    {
        // Unlike login, the current DeviceId is kept because the request does not supply one.
        var auth = await PostAsync<AuthResponse>("api/auth/credentials", request, ct);
        ApplyAuth(auth);
        return auth;
    }

    public async Task<AuthResponse> RefreshAsync(CancellationToken ct = default)
    {
        // Sends an empty JSON object and relies on the current bearer header for the session being
        // refreshed.
        var auth = await PostAsync<AuthResponse>("api/auth/refresh", new { }, ct);
        ApplyAuth(auth);
        return auth;
    }

    public Task<PushResponse> PushAsync(PushRequest request, CancellationToken ct = default) =>
        PostAsync<PushResponse>("api/nw/push", request, ct);

    /// <summary>
    /// The since value, page and page size are all placed in the query string; the defaults fetch
    /// page 1 with 50 items.
    /// </summary>
    public Task<PullResponse> PullAsync(long since, int page = 1, int pageSize = 50, CancellationToken ct = default) =>
        GetAsync<PullResponse>($"api/nw/pull?since={since}&page={page}&pageSize={pageSize}", ct);

    public Task<BootstrapResponse> BootstrapAsync(CancellationToken ct = default) =>
        GetAsync<BootstrapResponse>("api/nw/bootstrap", ct);

    public Task PurgeAsync(PurgeRequest request, CancellationToken ct = default) =>
        PostEmptyAsync("api/nw/purge", request, ct);

    public Task<ImageMeta> UploadImageAsync(ImageUploadRequest request, CancellationToken ct = default) =>
        PostAsync<ImageMeta>("api/nw/images", request, ct);

    /// <summary>
    /// Returns the raw body bytes; non-2xx answers throw inside SendAsync before any bytes are
    /// read.
    /// </summary>
    public async Task<byte[]> DownloadImageAsync(Guid id, CancellationToken ct = default)
    {
        using var res = await SendAsync(HttpMethod.Get, $"api/nw/images/{id:D}", null, ct);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    public Task<PushOpResult> SplitAsync(SplitRequest request, CancellationToken ct = default) =>
        PostAsync<PushOpResult>("api/nw/split", request, ct);

    public Task<PushOpResult> MergeAsync(MergeRequest request, CancellationToken ct = default) =>
        PostAsync<PushOpResult>("api/nw/merge", request, ct);

    public Task RestoreAsync(RestoreRequest request, CancellationToken ct = default) =>
        PostEmptyAsync("api/nw/restore", request, ct);

    /// <summary>
    /// bool.ToString yields "True" or "False", which is lowercased to match a true/false query
    /// value.
    /// </summary>
    public Task<List<WorkListItem>?> ListWorksAsync(bool trash = false, CancellationToken ct = default) =>
        GetAsync<List<WorkListItem>>($"api/nw/works?trash={trash.ToString().ToLowerInvariant()}", ct);

    public Task<List<ChapterListItem>?> ListChaptersAsync(Guid workId, bool trash = false, CancellationToken ct = default) =>
        GetAsync<List<ChapterListItem>>($"api/nw/works/{workId:D}/chapters?trash={trash.ToString().ToLowerInvariant()}", ct);

    public Task<ChapterDetail?> GetChapterAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<ChapterDetail>($"api/nw/chapters/{id:D}", ct);

    // Snapshots (work versions).
    public Task<List<SnapshotListItem>?> ListSnapshotsAsync(Guid chapterId, CancellationToken ct = default) =>
        GetAsync<List<SnapshotListItem>>($"api/nw/snapshots?chapter={chapterId:D}", ct);

    /// <summary>
    /// Fetches one snapshot from the same path as the listing, selected by an id query parameter
    /// instead of a chapter.
    /// </summary>
    public Task<SnapshotDetail?> GetSnapshotAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<SnapshotDetail>($"api/nw/snapshots?id={id:D}", ct);

    public async Task<Guid> CreateSnapshotAsync(SnapshotCreateRequest request, CancellationToken ct = default)
    {
        using var res = await SendAsync(HttpMethod.Post, "api/nw/snapshots", request, ct);
        // Only the id property of the response is read; GetProperty throws if the server omits it.
        var obj = await res.Content.ReadFromJsonAsync<JsonElement>(JsonCanon.Wire, ct);
        return obj.GetProperty("id").GetGuid();
    }

    public Task RestoreSnapshotAsync(Guid id, CancellationToken ct = default) =>
        PostEmptyAsync($"api/nw/snapshots/{id:D}/restore", new { }, ct);

    // Stats.
    public Task<List<DailyStatRow>?> ListStatsAsync(Guid workId, DateOnly? day = null, CancellationToken ct = default)
    {
        var q = $"api/nw/stats?workId={workId:D}";
        // The day parameter is appended only when a value is given, formatted as year-month-day.
        if (day is { } d) q += $"&day={d:yyyy-MM-dd}";
        return GetAsync<List<DailyStatRow>>(q, ct);
    }

    public Task<DailyStatRow?> UpsertStatAsync(DailyStatUpsert request, CancellationToken ct = default) =>
        PostAsync<DailyStatRow>("api/nw/stats", request, ct);

    // Devices.
    public Task<List<DeviceRow>?> ListDevicesAsync(CancellationToken ct = default) =>
        GetAsync<List<DeviceRow>>("api/devices", ct);

    public Task RevokeDeviceAsync(Guid id, CancellationToken ct = default) =>
        PostEmptyAsync($"api/devices/{id:D}/revoke", new { }, ct);

    /// <summary>
    /// _stream exists only for owned instances, so disposing it whenever it is present matches
    /// _owns.
    /// </summary>
    public void Dispose() { if (_owns) _http.Dispose(); _stream?.Dispose(); }

    private void ApplyAuth(AuthResponse auth)
    {
        // Session is stored before the headers change, so it reflects the token that SetToken
        // applies.
        Session = auth;
        SetToken(auth.Token);
    }

    /// <summary>
    /// Returns null when the body is the JSON literal null.
    /// </summary>
    private async Task<T?> GetAsync<T>(string url, CancellationToken ct)
    {
        using var res = await SendAsync(HttpMethod.Get, url, null, ct);
        return await res.Content.ReadFromJsonAsync<T>(JsonCanon.Wire, ct);
    }

    private async Task<T?> PostAsync<T>(string url, object? body, CancellationToken ct)
    {
        using var res = await SendAsync(HttpMethod.Post, url, body, ct);
        return await res.Content.ReadFromJsonAsync<T>(JsonCanon.Wire, ct);
    }

    /// <summary>POST where only success matters (restore/purge). Still throws on
    /// non-2xx so conflict/validation errors reach the caller.</summary>
    private async Task PostEmptyAsync(string url, object? body, CancellationToken ct)
    {
        // The response is disposed at once; reaching this line already means the status was 2xx.
        using var _ = await SendAsync(HttpMethod.Post, url, body, ct);
    }

    /// <summary>Shared transport: authed request + non-2xx → FenlelixApiException.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body, CancellationToken ct)
    {
        // The request is disposed after sending, but the response is returned undisposed, and each
        // caller releases it with a using declaration.
        using var req = new HttpRequestMessage(method, url);
        if (body is not null) req.Content = JsonContent.Create(body, options: JsonCanon.Wire);
        // The default completion option buffers the whole body, so callers can read content after
        // this returns.
        var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            var err = await res.Content.ReadAsStringAsync(ct);
            throw new FenlelixApiException((int)res.StatusCode, err);
        }
        return res;
    }
}
