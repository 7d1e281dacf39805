/*
 * Signs in to a server from the desktop with the OAuth authorization-code flow and PKCE, catching
 * the browser's redirect on a local HttpListener. EndpointsAsync reads the server's discovery
 * document, and its result feeds SignInAsync, which opens the browser, waits for a callback
 * carrying its own state value and exchanges the code for tokens. RefreshAsync and RevokeAsync
 * later use the token and revocation endpoints with the tokens that sign-in returned. The PKCE
 * verifier and the redirect address built in SignInAsync must be sent again unchanged in the code
 * exchange.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorbeRex.Studio.Core.Server;

/// <summary>
/// Вход на сервер без внешнего кода.
/// Обратный вызов принимается на случайном порту <b>127.0.0.1</b>.
/// Обмен кода и обновление доступа идут по <c>PKCE</c>.
/// </summary>
public static class NativeSignIn
{
    /// <summary>Конечные точки входа из описания сервера: <c>discovery</c> или, на крайний случай, адрес по умолчанию.</summary>
    public static async Task<OidcEndpoints> EndpointsAsync(HttpClient http, string authority, CancellationToken ct)
    {
        // Any failure falls back to the default endpoints: network errors, bad JSON, or a missing
        // authorization_endpoint or token_endpoint, since GetProperty throws for those.
        try
        {
            // Trimming the trailing slash avoids a double slash when the authority is given with
            // one.
            HttpResponseMessage resp = await http.GetAsync(authority.TrimEnd('/') + "/.well-known/openid-configuration", ct);
            if (resp.IsSuccessStatusCode)
            {
                JsonElement root = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct)).RootElement;
                return new OidcEndpoints(
                    root.GetProperty("authorization_endpoint").GetString() ?? ServerAuth.AuthorizePath,
                    root.GetProperty("token_endpoint").GetString() ?? ServerAuth.TokenPath,
                    root.TryGetProperty("revocation_endpoint", out JsonElement r) ? r.GetString() ?? ServerAuth.RevokePath : ServerAuth.RevokePath);
            }
        }
        catch (Exception ex)
        {
            EngineLog.Instance.Info("server.signin.discovery", $"конечные точки по умолчанию: {ex.Message}");
        }
        // Reached on both a non-success status and a caught exception.
        return OidcEndpoints.Default;
    }

    /// <summary>
    /// Полный вход: слушатель, ожидание кода, обмен.
    /// Ждёт не дольше <paramref name="timeout"/>; при отмене — <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<SignInTokens> SignInAsync(HttpClient http, ServerInfo info, OidcEndpoints oidc, ISignInBrowser browser, TimeSpan timeout, Action<string>? opened, CancellationToken ct)
    {
        // The verifier and state are each 64 hex characters, inside PKCE's 43 to 128 character
        // range; state lets the loop below skip callbacks this call did not start.
        string verifier = PkceVerifier();
        string challenge = PkceChallenge(verifier);
        string state = Random256();
        string? error = null;

        using Loopback loopback = Loopback.Start(info.RedirectUri);
        // This holds the port actually bound, and the same string must go both in the browser URL
        // and in the token request.
        string redirect = loopback.RedirectUri;
        using CancellationTokenSource watch = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The listener is already waiting before the browser opens, so a redirect that comes back
        // at once is not missed.
        Task<HttpListenerContext> first = loopback.Listener.GetContextAsync();
        // Браузер получает адрес входа, пока слушатель уже ждёт, — так отвечаем и браузеру, что сам идёт по перенаправлению.
        string url = At(info.Authority, oidc.Authorize) + (oidc.Authorize.Contains('?') ? "&" : "?")
            + $"response_type=code&client_id={Uri.EscapeDataString(info.ClientId)}&redirect_uri={Uri.EscapeDataString(redirect)}"
            + $"&scope={Uri.EscapeDataString(info.Scope)}&state={state}&code_challenge={challenge}&code_challenge_method=S256";
        Task opening = browser.OpenAsync(url, watch.Token);
        opened?.Invoke(url);
        // guard completes on timeout, on cancellation of ct (the delay task ends cancelled) or
        // when the browser opener faults or is cancelled; the same guard is reused for every later
        // request, so the deadline does not restart.
        Task guard = Task.WhenAny(Task.Delay(timeout, watch.Token), FailedAsync(opening, watch.Token));
        Task done = await Task.WhenAny(first, guard);
        // Rethrows the browser opener's own exception so the caller sees that cause instead of the
        // generic cancellation below.
        if (opening.IsFaulted)
            await opening;
        if (done != first)
            throw new OperationCanceledException("Вход в браузере отменён или истекло время ожидания.");
        HttpListenerContext context = await first;
        while (true)
        {
            string query = context.Request.Url?.Query ?? "";
            string? got = Query(query, "state");
            string? code = Query(query, "code");
            error = Query(query, "error");
            // A request counts as the callback only if its state matches and it carries a code or
            // an error; anything else is answered empty and waited past.
            if (got == state && (code is not null || error is not null))
            {
                // The browser page is written before the token exchange begins, and its content
                // depends only on the error parameter.
                Respond(context.Response, Page(error is null, error));
                if (error is null && code is not null)
                {
                    // The exchange uses ct, not the watch token, so the sign-in timeout does not
                    // limit it.
                    TokenAnswer answer = await PostFormAsync(http, At(info.Authority, oidc.Token), new[] { ("grant_type", "authorization_code"), ("client_id", info.ClientId), ("code", code), ("code_verifier", verifier), ("redirect_uri", redirect) }, ct);
                    return new SignInTokens(answer.Access, answer.Refresh, answer.IdToken, answer.Expires);
                }
                throw new InvalidOperationException("Сервер отказал во входе: " + (error ?? "код не получен") + ".");
            }
            // Служебный запрос вроде /favicon.ico — вежливо отвечаем и ждём настоящий обратный вызов.
            Respond(context.Response, "");
            // Each stray request needs a fresh GetContextAsync, because the previous task has
            // already completed.
            Task<HttpListenerContext> more = loopback.Listener.GetContextAsync();
            done = await Task.WhenAny(more, guard);
            if (done != more)
            {
                if (opening.IsFaulted)
                    await opening;
                // Separates cancellation by the caller from an expired timeout.
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException("Вход в браузере не завершён — время ожидания истекло.");
            }
            context = await more;
        }
    }

    /// <summary>Обновление доступа по токену обновления.</summary>
    public static async Task<SignInTokens> RefreshAsync(HttpClient http, string tokenEndpoint, string clientId, string refreshToken, CancellationToken ct)
    {
        var fields = new List<(string, string)> { ("grant_type", "refresh_token"), ("client_id", clientId), ("refresh_token", refreshToken) };
        TokenAnswer answer = await PostFormAsync(http, tokenEndpoint, fields.ToArray(), ct);
        // When the server returns no new refresh token, the one just used is kept.
        return new SignInTokens(answer.Access, string.IsNullOrEmpty(answer.Refresh) ? refreshToken : answer.Refresh, answer.IdToken, answer.Expires);
    }

    /// <summary>Отзыв токена; ответ сервера не важен.</summary>
    public static async Task RevokeAsync(HttpClient http, string revocationEndpoint, string clientId, string token, CancellationToken ct)
    {
        // Errors are only logged, so sign-out goes on even if revocation fails.
        try
        {
            using HttpRequestMessage req = new(HttpMethod.Post, revocationEndpoint)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token, ["client_id"] = clientId })
            };
            using HttpResponseMessage resp = await http.SendAsync(req, ct);
        }
        catch (Exception ex)
        {
            EngineLog.Instance.Warn("server.signout.revoke", ex.Message);
        }
    }

    /// <summary>Конечная точка, как её называет <c>discovery</c>, или путь по умолчанию под адресом службы входа.</summary>
    private static string At(string authority, string endpoint) =>
        Uri.IsWellFormedUriString(endpoint, UriKind.Absolute) ? endpoint : authority.TrimEnd('/') + endpoint;

    /// <summary>Завершается только при сбое браузера, чтобы его ошибка прервала ожидание.</summary>
    private static async Task FailedAsync(Task opening, CancellationToken ct)
    {
        // A successful open falls through to an endless delay, so only a fault ends this task
        // normally; a cancelled open rethrows and ends it cancelled, which also completes the
        // guard.
        try { await opening; }
        catch when (opening.IsFaulted) { return; }
        await Task.Delay(Timeout.Infinite, ct);
    }

    private sealed record TokenAnswer(string Access, string Refresh, string IdToken, DateTimeOffset Expires);

    /// <summary>
    /// Field names must be distinct, because ToDictionary throws on a duplicate key.
    /// </summary>
    private static async Task<TokenAnswer> PostFormAsync(HttpClient http, string url, (string Name, string Value)[] form, CancellationToken ct)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(form.ToDictionary(f => f.Name, f => f.Value))
        };
        using HttpResponseMessage resp = await http.SendAsync(req, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        // The body is parsed before the status check, so a non-JSON body throws a JsonException
        // even on an error status.
        JsonElement root = JsonDocument.Parse(body).RootElement;
        if (!resp.IsSuccessStatusCode)
        {
            string why = root.TryGetProperty("error_description", out JsonElement d) ? d.GetString() ?? body : body;
            // Trailing periods are cut and exactly one added, so "invalid grant." and "invalid
            // grant" both become "invalid grant.".
            throw new InvalidOperationException(why.Trim().TrimEnd('.') + ".");
        }
        string access = root.TryGetProperty("access_token", out JsonElement a) ? a.GetString() ?? "" : "";
        string refresh = root.TryGetProperty("refresh_token", out JsonElement rt) ? rt.GetString() ?? "" : "";
        string idToken = root.TryGetProperty("id_token", out JsonElement idt) ? idt.GetString() ?? "" : "";
        // A missing or non-integer expires_in counts as 900 seconds, giving an expiry 15 minutes
        // after now.
        long lifetime = root.TryGetProperty("expires_in", out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long seconds) ? seconds : 900;
        return new TokenAnswer(access, refresh, idToken, DateTimeOffset.UtcNow.AddSeconds(lifetime));
    }

    /// <summary>Слушатель обратного вызова на случайном loopback-порту.</summary>
    private sealed class Loopback : IDisposable
    {
        public HttpListener Listener { get; }
        public string RedirectUri { get; }
        public string Path { get; }

        public static Loopback Start(string template)
        {
            // Only the template's host and path are used; its port is replaced by a random one
            // below.
            Uri parsed = new(string.IsNullOrWhiteSpace(template) ? "http://127.0.0.1:0/signin/done" : template);
            string host = parsed.Host.ToLowerInvariant();
            string path = parsed.AbsolutePath;
            // Uri.Host gives an IPv6 loopback in brackets, hence the "[::1]" form.
            if (host is not ("127.0.0.1" or "localhost" or "[::1]"))
                throw new InvalidOperationException($"Обратный вызов входа не на локальной машине: {host}.");
            for (int attempt = 0; attempt < 8; attempt++)
            {
                HttpListener listener = new();
                int port = Random.Shared.Next(49152, 65536);
                try
                {
                    // HttpListener prefixes must end with a slash.
                    listener.Prefixes.Add("http://127.0.0.1:" + port + path + "/");
                    listener.Start();
                    string bound = "http://127.0.0.1:" + port + path;
                    return new Loopback(listener, bound, path);
                }
                catch
                {
                    // A listener that failed to start is closed before the next port is tried.
                    listener.Close();
                }
            }
            throw new InvalidOperationException("Не удалось открыть локальный порт для входа.");
        }

        private Loopback(HttpListener listener, string redirectUri, string path)
        {
            Listener = listener;
            RedirectUri = redirectUri;
            Path = path;
        }

        public void Dispose()
        {
            // Errors are logged rather than thrown, so Dispose at the end of a using block does
            // not hide the exception that ended it.
            try { Listener.Stop(); } catch (Exception ex) { EngineLog.Instance.Info("server.signin.loopback", ex.Message); }
            try { Listener.Close(); } catch (Exception ex) { EngineLog.Instance.Info("server.signin.loopback", ex.Message); }
        }
    }

    /// <summary>
    /// The first matching name wins; a name with no "=" gives "", and an absent name gives null.
    /// </summary>
    private static string? Query(string query, string name)
    {
        foreach (string part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = part.Split('=', 2);
            if (pair[0] == name)
                return Uri.UnescapeDataString(pair.Length > 1 ? pair[1].Replace('+', ' ') : "");
        }
        return null;
    }

    /// <summary>
    /// Always answers 200; closing the output stream finishes the response.
    /// </summary>
    private static void Respond(HttpListenerResponse response, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = 200;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.OutputStream.Close();
    }

    private static string Random256()
    {
        byte[] bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        // 32 random bytes become 64 uppercase hex characters.
        return Convert.ToHexString(bytes);
    }

    private static string PkceVerifier() => Random256();

    private static string PkceChallenge(string verifier)
    {
        // S256 method: SHA-256 of the ASCII verifier in base64url without padding; 32 hash bytes
        // give 44 base64 characters, 43 after the '=' is trimmed.
        byte[] hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Ответ в браузере по окончании входа — свой для клиента, без разметки сервера.</summary>
    public static string Page(bool ok, string? error)
    {
        const string style = "box-sizing:border-box;width:100vw;margin:0;font-family:system-ui,sans-serif";
        if (ok)
            return $"<!doctype html><meta charset=\"utf-8\"><title>TorbeRex Studio — вход выполнен</title><body style=\"{style};padding:24px;text-align:center\">" +
                   "<h2>Вход выполнен — окно можно закрыть</h2><p>TorbeRex Studio уже получила данные.</p></body>";
        // The error text comes from the callback's query string, so it is HTML-encoded before it
        // goes into the page.
        return $"<!doctype html><meta charset=\"utf-8\"><title>TorbeRex Studio — вход невозможен</title><body style=\"{style};padding:24px;text-align:left\">" +
               $"<h2>Вход невозможен</h2><p>{WebUtility.HtmlEncode(error ?? "Неизвестная ошибка.")}</p></body>";
    }
}
