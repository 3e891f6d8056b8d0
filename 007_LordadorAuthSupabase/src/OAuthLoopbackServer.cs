using System;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lordador.Auth.Supabase
{
    internal sealed class OAuthCallbackResult
    {
        public string? Code { get; set; }
        public string? Error { get; set; }
        public string? ErrorDescription { get; set; }
    }

    internal sealed class OAuthLoopbackListener : IDisposable
    {
        private readonly HttpListener _listener;
        /// <summary>
        /// This holds the request from the last callback, left open so the browser tab waits for
        /// RespondAsync. It is null before a callback and after a response.
        /// </summary>
        private HttpListenerContext? _pending;

        public Uri RedirectUri { get; }

        private OAuthLoopbackListener(HttpListener listener, int port)
        {
            _listener = listener;
            // The redirect path is fixed, but the listener prefix covers the whole port, so
            // requests to any path reach WaitForCallbackAsync and are told apart by their query
            // string.
            RedirectUri = new Uri(string.Format("http://127.0.0.1:{0}/auth/callback", port));
        }

        public static OAuthLoopbackListener Start()
        {
            // Makes up to three tries with fresh random ports. When a port cannot be bound, Start
            // throws, and that listener is closed before the next try.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                int port = RandomPort();
                var listener = new HttpListener();
                listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
                try
                {
                    listener.Start();
                    return new OAuthLoopbackListener(listener, port);
                }
                catch (HttpListenerException) { try { listener.Close(); } catch { } }
                catch (InvalidOperationException) { try { listener.Close(); } catch { } }
            }
            // Status 0 means no HTTP response exists; the error code lets callers tell this case
            // apart from server errors.
            throw new SupabaseAuthException("Could not open a local port for the browser sign-in.", 0, "loopback_unavailable");
        }

        private static int RandomPort()
        {
            byte[] bytes = new byte[2];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // Two random bytes give 0..65535, and modulo 16384 maps that to 0..16383. For example,
            // 0xFFFF gives 65535 % 16384 = 16383, which becomes port 65535.
            return 49152 + (BitConverter.ToUInt16(bytes, 0) % 16384); // 49152..65535 (IANA dynamic range)
        }

        public async Task<OAuthCallbackResult> WaitForCallbackAsync(CancellationToken ct)
        {
            // Cancellation aborts the listener, which is what ends a pending GetContextAsync. An
            // aborted listener cannot be used again.
            using (ct.Register(() => { try { _listener.Abort(); } catch { } }))
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    // A failure counts as cancellation only when the token has fired; any other
                    // listener failure propagates unchanged.
                    try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(ct); // let callers distinguish timeout vs user Cancel
                    }

                    NameValueCollection q = ctx.Request.QueryString;
                    string? code = q["code"];
                    string? error = q["error"];
                    // Either key alone is enough to count as the callback, so an error redirect
                    // with no code still ends the wait.
                    if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(error))
                    {
                        // Probe the OS/browser may make (favicon, preconnect) -- not the callback, don't burn the wait.
                        try { ctx.Response.StatusCode = 404; ctx.Response.Close(); } catch { }
                        continue;
                    }

                    // The context is not closed here; RespondAsync writes to it and closes it
                    // later.
                    _pending = ctx;
                    return new OAuthCallbackResult { Code = code, Error = error, ErrorDescription = q["error_description"] };
                }
            }
        }

        public async Task RespondAsync(bool success, OAuthUiStrings ui)
        {
            HttpListenerContext? ctx = _pending;
            // Clearing the field first makes the response one-shot: a second RespondAsync, or
            // Dispose after it, finds nothing to answer.
            _pending = null;
            if (ctx is null) return;
            try
            {
                HttpListenerResponse resp = ctx.Response;
                if (!string.IsNullOrEmpty(ui.LandingRedirectUrl))
                {
                    // Picks ? or & depending on whether the URL already has a query. For example,
                    // a URL ending in /done?lang=en gets &status=success added.
                    string sep = ui.LandingRedirectUrl.IndexOf('?') >= 0 ? "&" : "?";
                    resp.StatusCode = 302;
                    resp.RedirectLocation = ui.LandingRedirectUrl + sep + "status=" + (success ? "success" : "error");
                    resp.Close();
                    return;
                }

                // Without a landing URL, the built-in page is rendered with the success or error
                // strings from ui.
                string html = BuildPage(success ? ui.SuccessTitle : ui.ErrorTitle, success ? ui.SuccessBody : ui.ErrorBody, success);
                byte[] bytes = Encoding.UTF8.GetBytes(html);
                resp.StatusCode = 200;
                resp.ContentType = "text/html; charset=utf-8";
                // The length is the UTF-8 byte count, not the string length, so non-ASCII titles
                // are not cut off.
                resp.ContentLength64 = bytes.Length;
                await resp.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                resp.Close();
            }
            catch { /* browser-side failure must not block sign-in */ }
        }

        /// <summary>
        /// Title and body are HTML-encoded, so host strings containing &lt; or &amp; show as text.
        /// Only the accent colour depends on success.
        /// </summary>
        private static string BuildPage(string title, string body, bool success)
        {
            string accent = success ? "#00C9A7" : "#F87171";
            return "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + "</title></head>" +
                "<body style=\"margin:0;display:flex;align-items:center;justify-content:center;min-height:100vh;background:#1A1A2E;font-family:'Segoe UI',sans-serif;color:#EDEDF2;\">" +
                "<div style=\"text-align:center;max-width:420px;padding:32px;\">" +
                "<div style=\"font-size:15px;letter-spacing:3px;color:" + accent + ";margin-bottom:18px;\">LORDADOR</div>" +
                "<h1 style=\"font-size:22px;margin:0 0 10px;\">" + WebUtility.HtmlEncode(title) + "</h1>" +
                "<p style=\"font-size:14px;color:#9C9CB0;margin:0;\">" + WebUtility.HtmlEncode(body) + "</p>" +
                "</div></body></html>";
        }

        public void Dispose()
        {
            // Closes a callback that never got a response, so the browser request ends, and then
            // closes the listener. Both steps swallow errors.
            try { _pending?.Response.Close(); } catch { }
            try { _listener.Close(); } catch { }
        }
    }
}
