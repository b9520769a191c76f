/*
 * Signs a user in to Microsoft Entra ID through the system browser, using the authorization code
 * flow with PKCE, and returns identity claims from the ID token as an SsoResult. SignIn checks
 * that the tenant and client IDs are GUIDs, opens a loopback listener on a free port, builds the
 * authorize URL with a fresh verifier, state and nonce, and launches the browser. WaitForRedirect
 * then accepts connections until one carries a code or error query, and answers that request with
 * a small HTML page. SignIn stops the listeners, checks state, redeems the code at the token
 * endpoint with the verifier, and compares the decoded ID token's aud, tid, iss, nonce and exp
 * with the request. Checks that fail become an SsoResult with Ok false and a readable message, and
 * Friendly turns Entra error text into that message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace Rensavia
{
    /// <summary>
    /// Sign in with Microsoft (Entra ID) from a native app — OAuth2 authorization code
    /// + PKCE. The system browser signs in, Microsoft redirects the answer to a loopback
    /// listener opened just for this. ID token claims (aud / tid / iss / nonce / exp)
    /// are validated. This flow uses no client secret.
    ///
    /// Prerequisite in the app registration: redirect URI http://localhost under
    /// Authentication → Mobile and desktop applications (not Web).
    /// </summary>
    public static class MicrosoftSignIn
    {
        public const string RedirectUri = "http://localhost"; // any port
        public const string Scopes = "openid profile email";
        /// <summary>
        /// Bounds the WaitForRedirect loop, and is reported in whole minutes (4) when no answer
        /// arrives.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(4);

        /// <summary>
        /// Null is treated as empty and surrounding spaces are trimmed, so null, blank and padded
        /// input are handled without throwing.
        /// </summary>
        public static bool IsGuid(string s) { Guid g; return Guid.TryParse((s ?? "").Trim(), out g); }

        /// <summary>
        /// Base64url without padding, the form PKCE and JWT use. For example, 32 bytes give 44
        /// base64 characters with one '=', which leaves 43 characters.
        /// </summary>
        private static string B64Url(byte[] b)
        { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        private static byte[] FromB64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a length of 2 mod 4 needs "==", 3 mod 4
            // needs "=", and 0 needs none. A length of 1 mod 4 is not valid, so FromBase64String
            // throws and SignIn's token-check catch reports it.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }
        /// <summary>
        /// Cryptographically random bytes in base64url form. 32 bytes give the 43-character
        /// verifier, the minimum PKCE length, and 16 bytes give 22-character state and nonce
        /// values.
        /// </summary>
        private static string Random(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return B64Url(b);
        }

        public static async Task<SsoResult> SignIn(string tenant, string clientId,
                                                   bool alwaysPrompt, string loginHint,
                                                   CancellationToken ct)
        {
            // Both IDs are trimmed and lowercased before validation, so pasted values with spaces
            // or capitals are accepted, and the URL and the tenant comparison use the lowercase
            // form.
            tenant = (tenant ?? "").Trim().ToLowerInvariant();
            clientId = (clientId ?? "").Trim().ToLowerInvariant();
            if (!IsGuid(tenant)) return Fail("The tenant ID must be a GUID (Directory (tenant) ID in the app registration).");
            if (!IsGuid(clientId)) return Fail("The client ID must be a GUID (Application (client) ID in the app registration).");
            // Adds TLS 1.2 to the process-wide protocol set and keeps the protocols already
            // enabled there; the WebClient token request uses this setting.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // loopback listener on an ephemeral port: v4 is mandatory, v6 (IPv6Loopback)
            // best-effort — Entra registers http://localhost and sends the port along
            var v4 = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS pick a free port, which is read back after Start and reused for
            // the IPv6 listener and the redirect URI.
            v4.Start();
            var port = ((IPEndPoint)v4.LocalEndpoint).Port;
            TcpListener v6 = null;
            // If the IPv6 bind fails, v6 stays null, and WaitForRedirect then listens on IPv4
            // only.
            try { v6 = new TcpListener(IPAddress.IPv6Loopback, port); v6.Start(); }
            catch { v6 = null; }

            // The token request must send this exact string, trailing slash included, because the
            // redirect_uri there has to match the one sent to authorize.
            var redirect = "http://localhost:" + port + "/";
            var verifier = Random(32);
            var state = Random(16);
            var nonce = Random(16);
            string challenge;
            // S256 challenge: SHA-256 of the verifier's ASCII bytes in base64url. Only the
            // challenge goes to the browser; the verifier is sent only in the token POST.
            using (var sha = SHA256.Create()) challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            // Tenant-specific v2.0 endpoint base; "authorize" and "token" are appended to it.
            var authority = "https://login.microsoftonline.com/" + tenant + "/oauth2/v2.0/";
            // State, nonce and challenge are base64url and the client ID is a GUID, so they need
            // no escaping. The login prompt forces credentials to be entered again; select_account
            // shows the account picker.
            var query = new List<string>
            {
                "client_id=" + clientId,
                "response_type=code",
                "response_mode=query",
                "redirect_uri=" + Uri.EscapeDataString(redirect),
                "scope=" + Uri.EscapeDataString(Scopes),
                "state=" + state,
                "nonce=" + nonce,
                "code_challenge=" + challenge,
                "code_challenge_method=S256",
                "prompt=" + (alwaysPrompt ? "login" : "select_account")
            };
            if (!string.IsNullOrEmpty(loginHint)) query.Add("login_hint=" + Uri.EscapeDataString(loginHint));
            NameValueCollection answer;
            // The outer try stops both listeners on every path out of the wait, including the
            // early returns in the catches, before the token exchange begins.
            try
            {
                try
                {
                    // UseShellExecute opens the URL in the user's default browser instead of
                    // starting it as an executable.
                    Process.Start(new ProcessStartInfo(authority + "authorize?" + string.Join("&", query))
                                  { UseShellExecute = true });
                    answer = await WaitForRedirect(v4, v6, ct);
                }
                catch (OperationCanceledException) { return Fail("Sign-in cancelled."); }
                catch (Exception ex) { Log.Write("SSO redirect: " + ex.Message); return Fail("Sign-in didn't complete: " + ex.Message); }
            }
            finally { try { v4.Stop(); } catch { } if (v6 != null) try { v6.Stop(); } catch { } }
            // A null answer means the deadline passed with no request carrying a code or an error.
            if (answer == null) return Fail("No answer from the browser within " + (int)Timeout.TotalMinutes + " minutes.");
            // State is checked before the error or code is looked at, so an answer to some other
            // request is rejected even when it reports an error.
            if (answer["state"] != state) return Fail("The sign-in answer didn't match this request (state).");
            if (!string.IsNullOrEmpty(answer["error"]))
                return Fail(Friendly(answer["error"], answer["error_description"]));
            var code = answer["code"];
            if (string.IsNullOrEmpty(code)) return Fail("Microsoft didn't return a sign-in code.");

            string body;
            try
            {
                // The blocking UploadValues call runs on the thread pool. It sends a form-encoded
                // POST with the verifier instead of a client secret.
                body = await Task.Run(() =>
                {
                    using (var w = new WebClient())
                    {
                        var f = new NameValueCollection
                        {
                            { "client_id", clientId }, { "grant_type", "authorization_code" },
                            { "code", code }, { "redirect_uri", redirect },
                            { "code_verifier", verifier }, { "scope", Scopes }
                        };
                        return Encoding.UTF8.GetString(w.UploadValues(authority + "token", "POST", f));
                    }
                });
            }
            catch (WebException ex)
            {
                // WebClient throws WebException on an error status; Entra's JSON body holds error
                // and error_description. If there is no response to read, raw stays empty, Parse
                // gives an empty dictionary, and Friendly returns the generic message.
                var raw = ""; try { using (var r = new StreamReader(ex.Response.GetResponseStream())) raw = r.ReadToEnd(); } catch { }
                var e = Parse(raw);
                Log.Write("SSO token: " + ex.Message + " " + Get(e, "error"));
                return Fail(Friendly(Get(e, "error"), Get(e, "error_description")));
            }
            try
            {
                // A JWT is header.payload.signature. A missing id_token makes Get return "", which
                // splits into one part and fails the length check.
                var idToken = Get(Parse(body), "id_token");
                var parts = idToken.Split('.');
                if (parts.Length < 2) return Fail("Microsoft returned no ID token.");
                var claims = Parse(Encoding.UTF8.GetString(FromB64Url(parts[1])));
                var aud = Get(claims, "aud");
                var tid = Get(claims, "tid");
                var iss = Get(claims, "iss");
                if (!string.Equals(aud, clientId, StringComparison.OrdinalIgnoreCase))
                    return Fail("The token was meant for another app (audience).");
                if (!string.Equals(tid, tenant, StringComparison.OrdinalIgnoreCase))
                    return Fail("The account isn't from tenant " + tenant + ".");
                if (!string.Equals(iss, "https://login.microsoftonline.com/" + tid + "/v2.0",
                                   StringComparison.OrdinalIgnoreCase))
                    return Fail("Unexpected token issuer.");
                // The nonce from the authorize request must come back unchanged and is compared
                // exactly.
                if (Get(claims, "nonce") != nonce)
                    return Fail("The token didn't match this sign-in (nonce).");
                long exp;
                // exp is in Unix seconds and may lie up to 5 minutes in the past, for clock skew.
                // A token that expired 3 minutes ago passes, 6 minutes ago fails. A missing exp
                // gives "", which fails TryParse and reports expiry.
                if (!long.TryParse(Get(claims, "exp"), out exp) ||
                    DateTimeOffset.FromUnixTimeSeconds(exp) < DateTimeOffset.UtcNow.AddMinutes(-5))
                    return Fail("The token has expired.");
                // Oid, Upn and Name are "" when their claims are absent, because Get never returns
                // null.
                return new SsoResult
                {
                    Ok = true, Tenant = tid, Oid = Get(claims, "oid"),
                    Upn = Get(claims, "preferred_username"), Name = Get(claims, "name")
                };
            }
            catch (Exception ex) { Log.Write("SSO token check: " + ex.Message); return Fail("Could not read the sign-in token."); }
        }

        private static SsoResult Fail(string msg) { return new SsoResult { Ok = false, Error = msg }; }

        /// <summary>
        /// Never returns null. Malformed JSON, a non-object value or an empty string all give an
        /// empty dictionary, so Get can read any result.
        /// </summary>
        private static Dictionary<string, object> Parse(string json)
        {
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }
        private static string Get(Dictionary<string, object> d, string key)
        {
            // Absent or null values become "". Others are formatted with the invariant culture, so
            // a numeric claim such as exp 1234 becomes "1234".
            object v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }
        private static string Friendly(string error, string description)
        {
            var desc = description ?? "";
            // Takes the digits after the first "AADSTS" in the description. With no match, the
            // group value is "", which hits no case and falls through.
            var code = Regex.Match(desc, "AADSTS(\\d+)").Groups[1].Value;
            switch (code)
            {
                case "700016": return "The client ID isn't known in this tenant. Check the Application (client) ID and the tenant ID.";
                case "90002":
                case "900023": return "The tenant ID isn't valid.";
                case "50011":
                case "500113": return "The redirect URI doesn't match. Add http://localhost under Authentication → Mobile and desktop applications.";
                case "7000218": return "The redirect URI is registered under the Web platform. Move http://localhost to Mobile and desktop applications (RENSAVIA uses no client secret).";
                case "65001": return "Consent is missing for this app. Grant admin consent for User.Read / openid in the app registration.";
                case "50105": return "Your account isn't assigned to this app (user assignment required).";
                case "53003": return "Conditional Access blocked this sign-in.";
            }
            // access_denied is considered only when no known AADSTS code matched.
            if (error == "access_denied") return "Sign-in was cancelled or denied.";
            // Keeps the first non-empty line of the description and drops everything from " Trace
            // ID:" on. For example, "Bad request. Trace ID: x" becomes "Bad request.".
            var first = (desc.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "");
            var cut = first.IndexOf(" Trace ID:", StringComparison.Ordinal);
            // cut > 0 leaves a line that starts with " Trace ID:" unchanged.
            if (cut > 0) first = first.Substring(0, cut);
            // For example, error "invalid_grant" with an empty description gives "Microsoft
            // sign-in failed (invalid_grant).".
            return "Microsoft sign-in failed" + (error != null && error.Length > 0 ? " (" + error + ")" : "") + (first.Length > 0 ? ": " + first : ".");
        }

        // --- loopback redirect server ---

        private static async Task<NameValueCollection> WaitForRedirect(TcpListener v4, TcpListener v6, CancellationToken ct)
        {
            // Polling every 500 ms lets the deadline and cancellation be checked while accepts are
            // still pending.
            var deadline = DateTime.UtcNow + Timeout;
            // Each accept task lives across iterations and is replaced only when it completes, so
            // a connection is not lost when the delay wins the race.
            var accept4 = v4.AcceptTcpClientAsync();
            var accept6 = v6 != null ? v6.AcceptTcpClientAsync() : null;
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                // If ct is cancelled, the delay finishes cancelled and the loop continues.
                // ThrowIfCancellationRequested then throws, and SignIn reports "Sign-in
                // cancelled.".
                var delay = Task.Delay(TimeSpan.FromMilliseconds(500), ct);
                var tasks = new List<Task> { accept4, delay };
                if (accept6 != null) tasks.Add(accept6);
                var done = await Task.WhenAny(tasks);
                if (done == delay) continue;
                var client = done == accept4 ? accept4.Result : accept6.Result;
                // A new accept is started before this client is handled, so later connections are
                // still picked up when this one is dropped.
                if (done == accept4) accept4 = v4.AcceptTcpClientAsync(); else accept6 = v6.AcceptTcpClientAsync();
                using (client)
                {
                    var stream = client.GetStream();
                    // A connected client that never sends a request can block the read for at most
                    // 5 s instead of holding the loop until the deadline. Such a connection (a
                    // browser's idle speculative one) is dropped and the loop keeps waiting.
                    stream.ReadTimeout = 5000;
                    string requestLine;
                    try { requestLine = ReadRequestLine(stream); }
                    catch (IOException) { continue; }
                    // Only the target of a GET request line is used; the path is ignored and only
                    // the query string matters.
                    var m = Regex.Match(requestLine ?? "", @"^GET (\S+) HTTP");
                    NameValueCollection qs = null;
                    if (m.Success && m.Groups[1].Value.Contains("?"))
                        qs = HttpUtility.ParseQueryString(m.Groups[1].Value.Substring(m.Groups[1].Value.IndexOf('?') + 1));
                    // Requests with neither code nor error get an empty 404, and the loop keeps
                    // waiting for the real redirect.
                    if (qs == null || (qs["code"] == null && qs["error"] == null))
                    {
                        Respond(stream, "404 Not Found", ""); // favicon and stray requests
                        continue;
                    }
                    // The page only reflects whether the redirect carried an error. The state and
                    // token checks run later in SignIn.
                    var ok = qs["error"] == null;
                    Respond(stream, "200 OK", Page(ok));
                    return qs;
                }
            }
            // Reached only once the deadline has passed, which SignIn reports as a timeout.
            return null;
        }
        /// <summary>
        /// Reads until the blank line that ends the headers, until end of stream, or until 8192
        /// bytes. It returns the first line without its CRLF, or all the text when no CRLF follows
        /// data. A read timeout throws IOException to the caller.
        /// </summary>
        private static string ReadRequestLine(NetworkStream s)
        {
            var buf = new byte[8192];
            int n = 0, r;
            while (n < buf.Length)
            {
                r = s.Read(buf, n, buf.Length - n);
                if (r <= 0) break;
                n += r;
                var cur = Encoding.ASCII.GetString(buf, 0, n);
                if (cur.Contains("\r\n\r\n")) break;
            }
            var text = Encoding.ASCII.GetString(buf, 0, n);
            var i = text.IndexOf("\r\n");
            return i > 0 ? text.Substring(0, i) : text;
        }
        /// <summary>
        /// Content-Length counts the UTF-8 body bytes, not characters. "Connection: close" matches
        /// the client being disposed right after the reply.
        /// </summary>
        private static void Respond(NetworkStream s, string status, string html)
        {
            var body = Encoding.UTF8.GetBytes(html);
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status +
                "\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store" +
                "\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
            s.Write(head, 0, head.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }
        /// <summary>
        /// Static page whose heading and message depend only on ok.
        /// </summary>
        private static string Page(bool ok)
        {
            return "<!doctype html><html><head><meta charset=\"utf-8\"><title>RENSAVIA</title><style>body{margin:0;height:100vh;" +
                "display:flex;align-items:center;justify-content:center;background:#F4F4F2;font-family:'Segoe UI',sans-serif;color:#111}" +
                ".c{background:#fff;border-radius:28px;padding:40px 48px;box-shadow:0 10px 40px rgba(0,0,0,.08);max-width:420px}" +
                "small{font:700 11px 'Cascadia Mono',Consolas,monospace;color:#516969;letter-spacing:.04em}" +
                "h1{font-size:24px;margin:8px 0 6px}p{color:#5E5E5B;margin:0}.d{display:flex;gap:5px;margin-top:16px}" +
                ".d i{width:22px;height:3px;border-radius:2px;background:#E2E2DF}.d i:first-child{background:#516969}</style></head>" +
                "<body><div class=\"c\"><small>RENSAVIA · MICROSOFT SIGN-IN</small><h1>" +
                (ok ? "You're signed in." : "Sign-in didn't complete.") + "</h1>" +
                "<p>" + (ok ? "Go back to RENSAVIA. You can close this tab." : "Go back to RENSAVIA to see what went wrong. You can close this tab.") + "</p>" +
                "<div class=\"d\"><i></i><i></i><i></i><i></i></div></div></body></html>";
        }
    }
}
