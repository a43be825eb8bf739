/*
 * Wraps the Barion REST API for starting, querying, refunding, capturing, finishing and cancelling
 * payments. Every public call checks the POSKey and then goes through SendAsync, which builds the
 * request, applies the timeout, retries at most once per cause and turns error bodies into a
 * BarionException through ParseError. Typed results come from DeserializeBody. State queries first
 * try the state path, and after a route-not-found they switch to the v2 URL for a while; that
 * switch is held in a static field, so every instance in the process shares it. Debug lines have
 * their POSKey, Signature and CheckSum values masked before they are written.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Newtonsoft.Json;
using Nop.Core.Http;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Barion REST API kliens: HttpClientFactory, timeout, hibakezelés, `Idempotency-Key`
/// elküldése, állapotlekérdezés v2 fallbackkel, 429 Retry-After egyszeri várakozás
/// és diagnosztikai naplózás.
/// </summary>
public class BarionApiClient : IBarionApiClient
{
    /// <summary>
    /// Holds the UTC tick count until which the state path is skipped in favour of v2. It starts at
    /// 0, so the state path is tried first. Being static, a route-not-found seen for one base URL
    /// also switches every other instance and credential set in the process.
    /// </summary>
    static long _statePathSkippedUntilUtcTicks;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly bool _showDebugInfo;
    /// <summary>
    /// Null properties are left out of request JSON. Dates stay as raw strings, and untyped
    /// floating values are read as decimal instead of double.
    /// </summary>
    private static readonly JsonSerializerSettings _jsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal,
        Formatting = Formatting.None
    };
    /// <summary>
    /// Matches a JSON "Signature" property with its string value so that RedactBody can replace the
    /// value.
    /// </summary>
    static readonly Regex _signatureRegex = new(
        @"""Signature"":\s*""[^""]*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Both URL patterns keep the leading ? or &amp; in group 1 and stop the value at the next
    /// &amp; or whitespace.
    /// </summary>
    static readonly Regex _urlSignatureRegex = new(
        @"([?&])Signature=[^&\s]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex _urlCheckSumRegex = new(
        @"([?&])CheckSum=[^&\s]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    readonly ZENDATRALogger _zendatraLogger;

    #region Nested classes

    /// <summary>
    /// The HTTP status code and raw response text of a successful SendAsync call, kept so that
    /// later deserialization errors can report both.
    /// </summary>
    private sealed class ApiResult
    {
        public int Status { get; set; }

        public string Body { get; set; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// The debug flag is read once here, so a later settings change does not reach an instance that
    /// already exists.
    /// </summary>
    public BarionApiClient(IHttpClientFactory httpClientFactory,
        BarionPaymentSettings barionPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _showDebugInfo = barionPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes only when debug info is on and a logger is present, so even the 429 and fallback
    /// notices stay silent otherwise.
    /// </summary>
    private async Task LogMessageAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Accepts only a POSKey that parses as a GUID after trimming. A null credentials object or a
    /// blank or malformed key throws a 401-style BarionException before any network traffic.
    /// </summary>
    private static void EnsurePosKey(BarionCredentials credentials)
    {
        if (credentials == null || !Guid.TryParse((credentials.PosKey ?? "").Trim(), out _))
        {
            throw new BarionException(401, "A Barion POSKey hiányzik vagy hibás.", null, null, null, null, null, false, null);
        }
    }

    /// <summary>
    /// For example, a body containing "Signature":"abc" and a URL part x=1&amp;CheckSum=9f becomes
    /// "Signature":"***" and x=1&amp;CheckSum=***.
    /// </summary>
    public static string RedactBody(string body)
    {
        if (string.IsNullOrEmpty(body)) return body;
        body = _signatureRegex.Replace(body, @"""Signature"":""***""");
        return _urlCheckSumRegex.Replace(body, "$1CheckSum=***");
    }

    /// <summary>
    /// Masks the key in both its hyphenated (D) and 32-hex-digit (N) forms, ignoring case. If the
    /// key is not a valid GUID, the text comes back unchanged.
    /// </summary>
    public static string RedactKey(string text, string posKey)
    {
        if (string.IsNullOrEmpty(text) || !Guid.TryParse((posKey ?? "").Trim(), out var guid))
            return text;
        return text.Replace(guid.ToString("D"), "***", StringComparison.OrdinalIgnoreCase)
            .Replace(guid.ToString("N"), "***", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the Signature query value is masked here. The v2 state URL carries the POSKey in its
    /// query, and that key is masked separately by RedactKey at each log call.
    /// </summary>
    public static string RedactUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        return _urlSignatureRegex.Replace(url, "$1Signature=***");
    }

    /// <summary>
    /// Valódi Barion REST-hívás. Az `Idempotency-Key`-t a fizetést/terhelést létrehozó hívásoknál
    /// (<paramref name="idempotencyKey"/>) adjuk, lekérdezésnél nem (nincs mellékhatás).
    /// Diagnosztikai sor csak debug-állapotban: <see cref="LogMessageAsync"/>,
    /// a payload POSKey/Signature nélkül; útvonal maszkolva <see cref="RedactUrl"/>.
    /// </summary>
    private async Task<ApiResult?> SendAsync(HttpMethod method, string absoluteUrl, object? body,
        BarionCredentials credentials, bool retryIdempotent, int timeoutSeconds,
        bool allowRateLimitWait, string? idempotencyKey)
    {
        // Public callers already check the key, but SendAsync checks again because it is also
        // reached from the recursive retries.
        EnsurePosKey(credentials);

        // The JSON is built once, before the try block, so that the logged payload and the sent
        // payload are the same string and each retry reuses it.
        var json = body != null ? JsonConvert.SerializeObject(body, _jsonSettings) : "";
        var idempotencyHeader = BarionTextHelper.IdempotencyKey(idempotencyKey);

        if (_showDebugInfo)
        {
            await LogMessageAsync(RedactKey(
                $"Barion API {method} {RedactUrl(absoluteUrl)}{(idempotencyHeader != null ? $" [IK: {idempotencyHeader}, {idempotencyKey.Trim()}]" : "")}{(json.Length > 0 ? Environment.NewLine + RedactBody(json) : "")}",
                credentials.PosKey));
        }

        // These are assigned inside the try block and used after it. The catch block either
        // returns or throws, so they are always set once control reaches the status checks.
        int status;
        string reason;
        TimeSpan? retryAfter;
        string responseBody;
        try
        {
            var httpClient = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var request = new HttpRequestMessage(method, absoluteUrl);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("User-Agent", BarionDefaults.UserAgent);
            request.Headers.TryAddWithoutValidation("x-pos-key", credentials.PosKey.Trim());
            if (idempotencyHeader != null)
            {
                request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyHeader);
            }

            if (body != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            // The one token covers both sending and reading the body. A slow body read therefore
            // also counts as a timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            using var response = await httpClient.SendAsync(request, cts.Token);
            status = (int)response.StatusCode;
            reason = response.ReasonPhrase;

            // Retry-After can be a delay or an absolute date. A date is turned into a delay from
            // now and may come out negative, which the 429 branch clamps to zero.
            retryAfter = response.Headers.RetryAfter?.Delta;
            retryAfter ??= response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null;

            responseBody = response.Content != null
                ? await response.Content.ReadAsStringAsync(cts.Token)
                : "";

            if (_showDebugInfo)
            {
                await LogMessageAsync(RedactKey(
                    $"Barion API {method} {RedactUrl(absoluteUrl)} -> HTTP {status}{Environment.NewLine}{RedactBody(responseBody)}",
                    credentials.PosKey));
            }
        }
        catch (BarionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A cancellation from the timeout token becomes a timeout message. Any other failure
            // keeps its own text.
            var message = ex is OperationCanceledException
                ? $"Barion API időtúllépés: {timeoutSeconds} mp-en belül nem érkezett válasz."
                : $"Barion API kommunikációs hiba: {ex.Message}";

            if (_showDebugInfo)
            {
                await LogMessageAsync(RedactKey(
                    $"Barion API {method} {RedactUrl(absoluteUrl)} - KOMMUNIKÁCIÓS HIBA: {ex.Message}",
                    credentials.PosKey));
            }

            // The retry passes retryIdempotent false, so a transport failure is retried at most
            // once.
            if (retryIdempotent)
            {
                // egyszeri ismétlés rövid várakozás után
                await Task.Delay(1000);
                return await SendAsync(method, absoluteUrl, body, credentials, false,
                    timeoutSeconds, allowRateLimitWait, idempotencyKey);
            }

            throw new BarionException(message, ex);
        }

        // 429 Too Many Requests - a Retry-After szerint (korlátozva) egyszer várok és újrapróbálkozom.
        if (status == 429 && allowRateLimitWait)
        {
            // With no Retry-After header the default delay applies. The delay is then clamped
            // between zero and the configured maximum, so a date that lies 5 seconds in the past
            // gives 0.
            var waitDelay = retryAfter ?? TimeSpan.FromSeconds(BarionDefaults.RateLimitDelaySeconds);
            if (waitDelay < TimeSpan.Zero) waitDelay = TimeSpan.Zero;
            if (waitDelay > TimeSpan.FromSeconds(BarionDefaults.RateLimitMaxDelaySeconds))
            {
                waitDelay = TimeSpan.FromSeconds(BarionDefaults.RateLimitMaxDelaySeconds);
            }

            await LogMessageAsync(RedactKey(
                $"Barion API {method} {RedactUrl(absoluteUrl)} - 429 Too Many Requests, {waitDelay.TotalSeconds:0} mp-et várok és 1-t újrapróbálkozom.",
                credentials.PosKey));
            await Task.Delay(waitDelay);
            // The retry clears allowRateLimitWait but keeps retryIdempotent, so a 5xx on the
            // second try can still be retried. One call sends at most three requests, for example
            // 429, then 5xx, then a final try.
            return await SendAsync(method, absoluteUrl, body, credentials, retryIdempotent,
                    timeoutSeconds, false, idempotencyKey);
        }

        // 5xx hiba esetén egy automatikus ismétlés
        if (status >= 500 && retryIdempotent)
        {
            // Only the calls that allow retries get this retry, which here means non-quick state
            // queries. POST calls fall through to ParseError and throw.
            await Task.Delay(1000);
            return await SendAsync(method, absoluteUrl, body, credentials, false, timeoutSeconds,
                allowRateLimitWait, idempotencyKey);
        }

        // ParseError can also return an exception for a 2xx status when the body has a non-empty
        // Errors array. A call counts as successful only when both the status and the body are
        // clean.
        var failure = ParseError(status, reason, responseBody);
        if (failure != null)
        {
            throw failure;
        }

        return new ApiResult { Status = status, Body = responseBody };
    }

    /// <summary>
    /// An empty or whitespace body gives default, which is null for these response classes, and
    /// each caller chooses whether null is an error. Malformed JSON keeps the status and raw body
    /// in the exception.
    /// </summary>
    private static T DeserializeBody<T>(ApiResult result)
    {
        if (string.IsNullOrWhiteSpace(result?.Body)) return default;
        try
        {
            return JsonConvert.DeserializeObject<T>(result.Body, _jsonSettings);
        }
        catch (Exception ex)
        {
            throw new BarionException(result.Status, "Barion API válasz deszerializálási hiba: " + ex.Message,
                null, null, null, null, result.Body, false, null);
        }
    }

    /// <summary>
    /// Decides which state-query errors mean that the payment is unknown rather than that the call
    /// failed. Route, authorization, transport and rate-limit errors are never remapped, and a 404
    /// always is.
    /// </summary>
    private static bool IsRemappableNotFound(BarionException ex)
    {
        if (ex.IsRouteNotFound || ex.IsUnauthorized || ex.IsTransport || ex.IsRateLimited)
        {
            return false;
        }

        if (ex.Status == 404)
        {
            return true;
        }

        // Any error code that contains NotFound, ignoring case, qualifies.
        return ex.ErrorCodes.Any(c =>
            !string.IsNullOrWhiteSpace(c)
            && (c.Contains("RouteNotFound", StringComparison.OrdinalIgnoreCase)
                || c.Contains("NotFound", StringComparison.OrdinalIgnoreCase)
                || (c.Contains("route", StringComparison.OrdinalIgnoreCase) &&
                    c.Contains("notfound", StringComparison.OrdinalIgnoreCase))));
    }

    private async Task<BarionPaymentState> GetPaymentStateByUrlAsync(BarionCredentials credentials, string url, bool quick)
    {
        // In quick mode both the single retry and the 429 wait are turned off, so the caller gets
        // an answer or an exception after one request.
        var retry = !quick;

        var result = await SendAsync(HttpMethod.Get, url, null, credentials,
            retryIdempotent: retry, timeoutSeconds: BarionDefaults.StateTimeoutSeconds, allowRateLimitWait: retry, null);
        return DeserializeBody<BarionPaymentState>(result)
            ?? throw new BarionException(result.Status, "Barion API PaymentState válasz nem deszerializálható.",
                null, null, null, null, result.Body, false, null);
    }

    /// <summary>
    /// Shared by capture, finish-reservation and cancel-authorization. These are never retried and
    /// never wait on 429, and an empty body gives a blank response object instead of null.
    /// </summary>
    private async Task<BarionFinishResponse> SendFinishAsync(BarionCredentials credentials, string path,
        object request, string idempotencyKey)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = await SendAsync(HttpMethod.Post, credentials.ApiBaseUrl + path,
            request, credentials, retryIdempotent: false, timeoutSeconds: BarionDefaults.RequestTimeoutSeconds,
            allowRateLimitWait: false, idempotencyKey);
        return DeserializeBody<BarionFinishResponse>(result) ?? new BarionFinishResponse();
    }

    /// <summary>
    /// Returns null only for a status below 400 whose body carries no error items. Any other case
    /// gives an exception to be thrown.
    /// </summary>
    public static BarionException ParseError(int status, string reason, string responseBody)
    {
        var trimmed = (responseBody ?? "").Trim();
        // Only bodies that look like a JSON object are parsed. Malformed JSON is treated as having
        // no structured error and falls through to the generic HTTP text.
        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            BarionError error;
            try
            {
                error = JsonConvert.DeserializeObject<BarionError>(trimmed, _jsonSettings);
            }
            catch
            {
                error = null;
            }

            var items = (error?.Errors ?? new List<BarionErrorItem>()).Where(e => e != null).ToList();
            if (items.Any())
            {
                // The distinct, non-empty item texts are joined with "; ". If every item text is
                // empty, the message falls back to the status and reason, or to the status enum
                // name when the reason is blank (for example, "HTTP 429 TooManyRequests").
                var message = string.Join("; ", items.Select(Text).Where(t => t.Length > 0).Distinct());
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = $"HTTP {status} {(string.IsNullOrWhiteSpace(reason) ? ((HttpStatusCode)status).ToString() : reason.Trim())}";
                }

                // Messages are cut to 500 characters. The full body stays available in the
                // exception.
                if (message.Length > 500)
                {
                    message = message.Substring(0, 500);
                }

                // The first item supplies the code, title, description and PaymentId. Every
                // distinct non-empty code from all items is also passed on, and
                // IsRemappableNotFound searches those codes.
                var first = items.First();
                return new BarionException(status, message, first.ErrorCode?.Trim(), first.Title?.Trim(),
                    first.Description?.Trim(), BarionTextHelper.NormalizeGuid(first.PaymentId) ?? first.PaymentId,
                    responseBody, false,
                    items.Select(e => e.ErrorCode?.Trim()).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList());
            }

            // A body without error items can still carry a plain Message property, which is used
            // for 4xx and 5xx responses only.
            if (status >= 400)
            {
                BarionMessage barionMessage;
                try
                {
                    barionMessage = JsonConvert.DeserializeObject<BarionMessage>(trimmed, _jsonSettings);
                }
                catch
                {
                    barionMessage = null;
                }

                var text = barionMessage?.Message?.Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    // For example, a 404 whose Message reads "No HTTP resource was found that
                    // matches..." is marked as route-not-found, and that marking sends
                    // GetPaymentStateAsync to v2.
                    var routeNotFound = status == 404 && text.Contains("No HTTP resource", StringComparison.OrdinalIgnoreCase);
                    return new BarionException(status, text.Length > 500 ? text.Substring(0, 500) : text,
                        null, null, null, null, responseBody, routeNotFound, null);
                }
            }
        }

        // Anything else at 400 or above, including non-JSON bodies, gets a bare "HTTP status
        // reason" message with the raw body attached.
        if (status >= 400)
        {
            var reasonText = string.IsNullOrWhiteSpace(reason) ? ((HttpStatusCode)status).ToString() : reason.Trim();
            return new BarionException(status, $"HTTP {status} {reasonText}",
                null, null, null, null, responseBody, false, null);
        }

        return null;

        // Prefers the text built from title and description, then falls back to the trimmed error
        // code, and finally to an empty string, which the caller filters out.
        static string Text(BarionErrorItem e)
        {
            var text = BarionTextHelper.ErrorText(e.Title, e.Description);
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }

            return e.ErrorCode?.Trim() ?? "";
        }
    }

    public virtual async Task<BarionStartResponse> StartPaymentAsync(BarionCredentials credentials,
        BarionStartRequest request, string idempotencyKey)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsurePosKey(credentials);
        var result = await SendAsync(HttpMethod.Post, credentials.ApiBaseUrl + BarionDefaults.StartPath,
            request, credentials, retryIdempotent: false, timeoutSeconds: BarionDefaults.RequestTimeoutSeconds,
            allowRateLimitWait: false, idempotencyKey);
        // A response with no PaymentId, including an empty body, is treated as a failure even when
        // the status was 2xx.
        var response = DeserializeBody<BarionStartResponse>(result);
        if (string.IsNullOrWhiteSpace(response?.PaymentId))
        {
            throw new BarionException(result.Status, "Barion API nem adott PaymentId-t a fizetés indításakor.",
                null, null, null, null, result.Body, false, null);
        }

        return response;
    }

    /// <summary>
    /// A fizetés állapotának lekérdezése. Ha az állapot-útvonal nem létezik, egy időre
    /// a v2 GetPaymentState végpontot használja.
    /// </summary>
    /// <param name="quick">Igaz esetén nincs ismétlés és 429-es várakozás.</param>
    public virtual async Task<BarionPaymentState> GetPaymentStateAsync(BarionCredentials credentials,
        string paymentId, bool quick = false)
    {
        EnsurePosKey(credentials);
        // An id that NormalizeGuid rejects fails as a 400 before any request. The normalized id is
        // then used in both URLs.
        var id = BarionTextHelper.NormalizeGuid(paymentId)
                 ?? throw new BarionException(400, $"Érvénytelen Barion PaymentId: {paymentId}",
                     null, null, null, null, null, false, null);
        var stateUrl = credentials.ApiBaseUrl + string.Format(BarionDefaults.PaymentStatePath, id);

        // The v2 endpoint takes the POSKey and PaymentId as query parameters. The key is
        // URL-escaped there, while it is also sent in the x-pos-key header.
        var v2Url = credentials.ApiBaseUrl + BarionDefaults.GetPaymentStatePath + "?POSKey=" + Uri.EscapeDataString(credentials.PosKey.Trim()) + "&PaymentId=" + id;
        try
        {
            var currentUtc = DateTime.UtcNow;
            // Interlocked keeps the 64-bit read and write whole when several requests run at once.
            // Until the stored time passes, calls go straight to the v2 URL.
            if (currentUtc.Ticks >= Interlocked.Read(ref _statePathSkippedUntilUtcTicks))
            {
                try
                {
                    return await GetPaymentStateByUrlAsync(credentials, stateUrl, quick: quick);
                }
                catch (BarionException ex) when (ex.IsRouteNotFound)
                {
                    // Only a route-not-found switches paths. The skip time is counted from now,
                    // and later calls try the state path again once it expires.
                    Interlocked.Exchange(ref _statePathSkippedUntilUtcTicks, DateTime.UtcNow.AddMinutes(BarionDefaults.V2FallbackMinutes).Ticks);
                    await LogMessageAsync(
                        $"Barion API v3/payment/GetPaymentState ({credentials.ApiBaseUrl}) - útvonal nem létezik ({ex.Message}); v2/payment állapotúra válok {BarionDefaults.V2FallbackMinutes} percre.");
                }
            }

            // Reached after a fallback or while the skip window is active. The v2 call uses the
            // same quick setting.
            return await GetPaymentStateByUrlAsync(credentials, v2Url, quick);
        }
        catch (BarionException ex) when (IsRemappableNotFound(ex))
        {
            // Null is returned here instead of an exception, so callers must treat null as
            // "payment not known". A route-not-found from v2 is not caught here and still throws.
            await LogMessageAsync(
                $"PaymentState('{id}') {ex.Status}/{string.Join(",", ex.ErrorCodes)} esély szerint nem jelezi a tranzakciót: {ex.Message}");
            return null;
        }
    }

    public virtual async Task<BarionRefundResponse> RefundAsync(BarionCredentials credentials,
        BarionRefundRequest request, string idempotencyKey)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsurePosKey(credentials);
        // Refunds are sent once, with no retry and no 429 wait. An empty body gives a blank
        // response object.
        var result = await SendAsync(HttpMethod.Post, credentials.ApiBaseUrl + BarionDefaults.RefundPath,
            request, credentials, retryIdempotent: false, timeoutSeconds: BarionDefaults.RequestTimeoutSeconds,
            allowRateLimitWait: false, idempotencyKey);
        return DeserializeBody<BarionRefundResponse>(result) ?? new BarionRefundResponse();
    }

    public virtual async Task<BarionFinishResponse> CaptureAsync(BarionCredentials credentials,
        BarionFinishRequest request, string idempotencyKey)
    {
        // CaptureAsync, FinishReservationAsync and CancelAuthorizationAsync differ only in their
        // path and request type. SendFinishAsync throws on a null request.
        EnsurePosKey(credentials);
        return await SendFinishAsync(credentials, BarionDefaults.CapturePath, request, idempotencyKey);
    }

    public virtual async Task<BarionFinishResponse> FinishReservationAsync(BarionCredentials credentials,
        BarionFinishRequest request, string idempotencyKey)
    {
        EnsurePosKey(credentials);
        return await SendFinishAsync(credentials, BarionDefaults.FinishReservationPath, request, idempotencyKey);
    }

    public virtual async Task<BarionFinishResponse> CancelAuthorizationAsync(BarionCredentials credentials,
        BarionCancelAuthorizationRequest request, string idempotencyKey)
    {
        EnsurePosKey(credentials);
        return await SendFinishAsync(credentials, BarionDefaults.CancelAuthorizationPath, request, idempotencyKey);
    }

    #endregion
}
