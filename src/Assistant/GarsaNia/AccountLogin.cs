/*
 * Signs a desktop user in to the account service with a browser-based authorization-code flow
 * using PKCE, and catches the browser's redirect on a loopback HttpListener. Login makes the
 * verifier, state and challenge, opens a local listener, asks the service for an authorization URL
 * and opens it in the browser. It then waits for a valid callback, exchanges the code, and writes
 * the protected token, email and id into the shared Preferences through LocalStore. Validate,
 * WebsiteUrl and Logout reuse that stored token as a bearer header. A 401 from Validate, and every
 * Logout, wipes those fields.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarsaNia
{
    internal sealed class AccountLogin : IDisposable
    {
        internal const string Origin = "https://www.account-service.example";
        private readonly HttpClient http;
        private readonly Preferences settings;
        /// <summary>
        /// Redirects are disabled, so a 3xx comes back to Post as a non-success response instead of
        /// being followed. Each request is limited to 20 seconds.
        /// </summary>
        internal AccountLogin(Preferences settings) { http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Origin), Timeout = TimeSpan.FromSeconds(20) }; this.settings = settings; }
        /// <summary>
        /// The body is parsed as JSON before the status is checked, so a non-JSON reply throws from
        /// the read. A failed status throws InvalidOperationException carrying the server's string
        /// "detail" if there is one, otherwise a fixed message.
        /// </summary>
        private async Task<JsonElement> Post(string path, object body, bool authenticated = false)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", LocalStore.Unprotect(settings.LocalAccountToken));
            using var response = await http.SendAsync(request);
            var data = await response.Content.ReadFromJsonAsync<JsonElement>();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(data.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String ? detail.GetString()! : "账户服务暂不可用");
            return data;
        }
        /// <summary>
        /// URL-safe Base64 without padding; 32 random bytes give 43 characters, the PKCE minimum
        /// verifier length.
        /// </summary>
        private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        internal async Task Login(CancellationToken cancellation)
        {
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            var state = Base64Url(RandomNumberGenerator.GetBytes(32));
            // S256 challenge: the SHA-256 of the verifier's ASCII bytes, encoded the same way.
            var challenge = Base64Url(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
            var listener = new HttpListener();
            string redirect = "";
            // Binding a TcpListener to port 0 yields a free loopback port, which is released
            // before HttpListener claims it. Another process can take it in between, so up to five
            // ports are tried with a fresh listener each time. The fifth failure propagates.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                redirect = "http://127.0.0.1:" + port + "/callback/";
                listener.Prefixes.Clear();
                listener.Prefixes.Add(redirect);
                try { listener.Start(); break; }
                catch (HttpListenerException) when (attempt < 4) { listener = new HttpListener(); continue; }
            }
            // Disposing the listener on every exit also ends any GetContextAsync still pending
            // after a timeout.
            using var started = listener;
            // The service receives the challenge, state and exact redirect and must answer with
            // authorization_url, which is opened in the default browser through the shell.
            var start = await Post("/auth/native/start", new { code_challenge = challenge, state, redirect_uri = redirect });
            Process.Start(new ProcessStartInfo(start.GetProperty("authorization_url").GetString()!) { UseShellExecute = true });
            // The wait ends on caller cancellation or after 10 minutes, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            while (true)
            {
                var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
                var returnedState = context.Request.QueryString["state"] ?? "";
                var code = context.Request.QueryString["code"] ?? "";
                // Only a GET to /callback/ with the same state (compared in constant time) and a
                // 43-character code is accepted. Any other request gets a 400 at the loop end, and
                // waiting continues.
                if (context.Request.HttpMethod == "GET" && context.Request.Url?.AbsolutePath == "/callback/" && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(returnedState), System.Text.Encoding.UTF8.GetBytes(state)) && code.Length == 43)
                {
                    try
                    {
                        // The same redirect_uri and the original verifier must be sent for the
                        // exchange to match the start request.
                        var exchanged = await Post("/auth/native/exchange", new { code, code_verifier = verifier, redirect_uri = redirect });
                        // Checked after the exchange so that a cancelled login stores nothing.
                        cancellation.ThrowIfCancellationRequested();
                        // A missing token, user, email or id property throws here. The catch below
                        // then answers the browser with 400.
                        settings.LocalAccountToken = LocalStore.Protect(exchanged.GetProperty("token").GetString()!);
                        var user = exchanged.GetProperty("user");
                        settings.LocalAccountEmail = user.GetProperty("email").GetString()!;
                        settings.LocalAccountId = user.GetProperty("id").GetString()!;
                        LocalStore.Save(settings);
                        var page = System.Text.Encoding.UTF8.GetBytes("<!doctype html><meta charset='utf-8'><title>登录成功</title><body style='background:#101219;color:#eceef6;font-family:system-ui;text-align:center;padding:80px 24px'><h1>示例同步器已登录</h1><p>请返回同步器继续使用，你可以关闭此页面。</p></body>");
                        context.Response.ContentType = "text/html; charset=utf-8";
                        context.Response.Headers["Cache-Control"] = "no-store";
                        context.Response.Headers["Referrer-Policy"] = "no-referrer";
                        // The page is never cached, never sends a referrer, cannot be framed and
                        // allows only inline styles.
                        context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'";
                        context.Response.ContentLength64 = page.Length;
                        await context.Response.OutputStream.WriteAsync(page);
                        context.Response.Close();
                        return;
                    }
                    catch { context.Response.StatusCode = 400; context.Response.Close(); throw; }
                }
                context.Response.StatusCode = 400; context.Response.Close();
            }
        }
        /// <summary>
        /// Does nothing without a token. A 401 clears the stored account, any other failure throws
        /// HttpRequestException, and success changes nothing.
        /// </summary>
        internal async Task Validate()
        {
            if (settings.LocalAccountToken.Length == 0) return;
            using var request = new HttpRequestMessage(HttpMethod.Get, "/auth/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", LocalStore.Unprotect(settings.LocalAccountToken));
            using var response = await http.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) Clear();
            else response.EnsureSuccessStatusCode();
        }
        /// <summary>
        /// Without a token this returns the public homepage. With one, the service issues a handoff
        /// URL for the signed-in session.
        /// </summary>
        internal async Task<string> WebsiteUrl()
        {
            if (settings.LocalAccountToken.Length == 0) return "https://www.account-service.example/";
            var data = await Post("/auth/handoff", new { }, true);
            return data.GetProperty("url").GetString()!;
        }
        /// <summary>
        /// The local account fields are cleared and saved even when the server call throws; the
        /// exception still propagates.
        /// </summary>
        internal async Task Logout() { try { await Post("/auth/logout", new { }, true); } finally { Clear(); } }
        private void Clear() { settings.LocalAccountToken = ""; settings.LocalAccountEmail = ""; settings.LocalAccountId = ""; LocalStore.Save(settings); }
        public void Dispose() => http.Dispose();
    }
}
