/*
 * Runs a small HTTP server on an HttpListener bound to the configured base URL. It serves static
 * HTML pages, forwards the payment callback to TelegramBot, and turns one-time register, login and
 * voucher links into a launch page. Start runs the accept loop on a background task and hands each
 * request to its own task, and Stop cancels that loop. A link token is looked up in TelegramBot's
 * pending data and checked for expiry before its values are filled into launch.html. Pages come
 * from template files in an HTMLS folder, with {{NAME}} placeholders replaced by encoded values.
 */
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System;
using Telrarix.Laser.Server.Settings;
using Telrarix.Laser.Server.Logic;

namespace Telrarix.Laser.Server.Message
{
    public static class TelegramWebServer
    {
        private static HttpListener _listener;
        private static CancellationTokenSource _cts;
        /// <summary>
        /// Before this instant a request for the site root gets indexc.html, and after it
        /// index.html.
        /// </summary>
        private static readonly DateTimeOffset IndexcDeadlineUtc = new DateTimeOffset(2026, 5, 25, 15, 30, 0, TimeSpan.Zero);

        public static void Start()
        {
            _cts = new CancellationTokenSource();
            // Returns at once. The token source is kept in _cts so Stop can end the loop later.
            Task.Run(() => StartAsync(_cts.Token));
        }

        public static async Task StartAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Without configuration the server falls back to localhost on port 5000.
                string baseUrl = Configuration.Instance?.TelegramWebBaseUrl ?? "http://localhost:5000";
                if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
                {
                    Logger.Warning($"Invalid telegram_web_base_url: {baseUrl}");
                    return;
                }

                // Keeps only scheme, host and port, so any path in the configured URL is dropped
                // and the listener receives every path on that host and port. HttpListener
                // requires the trailing slash.
                string prefix = $"{uri.Scheme}://{uri.Host}:{uri.Port}/";
                _listener = new HttpListener();
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                Logger.Success($"Telegram web server listening at {prefix}");

                while (_listener.IsListening && !cancellationToken.IsCancellationRequested)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        // GetContextAsync takes no token, so WaitAsync lets cancellation abandon
                        // the pending wait and leave the loop.
                        ctx = await _listener.GetContextAsync().WaitAsync(cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // Not awaited, so a slow request does not hold up accepting the next one.
                    // HandleContext catches its own exceptions.
                    _ = Task.Run(() => HandleContext(ctx), CancellationToken.None);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Covers failures such as Start throwing when the prefix cannot be bound.
                // Cancellation is excluded because it is a normal shutdown.
                Logger.Exception($"Telegram web server failed", ex);
            }
            finally
            {
                // Stops the listener however the loop ended: cancellation, Stop, or an error.
                try { _listener?.Stop(); } catch { }
            }
        }

        private static async Task HandleContext(HttpListenerContext ctx)
        {
            try
            {
                var req = ctx.Request;
                var res = ctx.Response;
                var path = req.Url?.AbsolutePath ?? "/";
                // Turns backslashes into forward slashes, so the single-segment token check below
                // sees one kind of separator.
                path = path.Replace('\\', '/');

                bool isRegister = path.StartsWith("/register/", StringComparison.OrdinalIgnoreCase);
                bool isLogin = path.StartsWith("/login/", StringComparison.OrdinalIgnoreCase);
                bool isVoucher = path.StartsWith("/voucher/", StringComparison.OrdinalIgnoreCase);
                bool isPaymentCallback = path.Equals("/payment/callback", StringComparison.OrdinalIgnoreCase);

                // Exact static paths are matched first and take precedence over the token routes.
                if(await TryHandleStaticPageAsync(path, res))
                {
                    return;
                }

                if (isPaymentCallback)
                {
                    // The callback handler receives the whole context and is responsible for
                    // writing the response itself.
                    await TelegramBot.HandlePlategaCallbackAsync(ctx);
                    return;
                }

                if (isRegister || isLogin || isVoucher)
                {
                    string prefix = isRegister ? "/register/" : isLogin ? "/login/" : "/voucher/";
                    // Strips the route prefix and any slashes at either end. For example,
                    // "/login/abc/" yields the token "abc".
                    var token = path.Substring(prefix.Length).Trim('/');

                    // Multi-segment tokens get a 400. For example, "/login/a/b" yields "a/b" and
                    // is rejected.
                    if (string.IsNullOrWhiteSpace(token) || token.Contains('/') || token.Contains('\\'))
                    {
                        var errorBody = BuildErrorPage("Неверный запрос", "Токен отсутствует или имеет неверный формат.");
                        await Respond(res, 400, errorBody, "text/html; charset=utf-8");
                        return;
                    }

                    // An unknown or already-used token gets a 404 page, and an expired one a 410
                    // further down.
                    if (!TelegramBot.TryGetPendingInfo(token, out string tag, out DateTime expiresAt, out string pendingAction))
                    {
                        var errorBody = BuildErrorPage("Ссылка недействительна", "Эта ссылка уже была использована или не существует.");
                        await Respond(res, 404, errorBody, "text/html; charset=utf-8");
                        return;
                    }

                    // Compared with UtcNow, so expiresAt is treated as UTC.
                    if (expiresAt < DateTime.UtcNow)
                    {
                        var errorBody = BuildErrorPage("Срок ссылки истёк", "Запросите новую ссылку в Telegram-боте.");
                        await Respond(res, 410, errorBody, "text/html; charset=utf-8");
                        return;
                    }

                    string scheme = Configuration.Instance?.AppScheme ?? "shiny";
                    string package = Configuration.Instance?.AppPackage ?? "com.telrarix.shiny";
                    string mode = isRegister ? "register" : isLogin ? "login" : "voucher";
                    string html = BuildLaunchPage(tag, token, mode, scheme, package);
                    await Respond(res, 200, html, "text/html; charset=utf-8");
                    return;
                }

                // Any path not matched above gets a 404 error page.
                await Respond(ctx.Response, 404, BuildErrorPage("Страница не найдена", "Проверьте ссылку и попробуйте снова."), "text/html; charset=utf-8");
            }
            catch (Exception ex)
            {
                Logger.Exception("Telegram web server handler error", ex);
                // Best-effort 500 page. The inner catch covers a response stream already closed by
                // Respond, or a missing error.html template.
                try
                {
                    await Respond(ctx.Response, 500, BuildErrorPage("Ошибка сервера", "Попробуйте позже."), "text/html; charset=utf-8");
                }
                catch { }
            }
        }

        private static async Task<bool> TryHandleStaticPageAsync(string path, HttpListenerResponse response)
        {
            // Matching here is exact and case-sensitive, unlike the case-insensitive route checks
            // in HandleContext.
            string fileName = path switch
            {
                "/" or "" => DateTimeOffset.UtcNow < IndexcDeadlineUtc ? "indexc.html" : "index.html",
                "/index.html" => "index.html",
                "/indexc.html" => "indexc.html",
                "/voucher.html" => "voucher.html",
                _ => null
            };

            if (fileName == null)
            {
                return false;
            }

            var html = BuildStaticPage(fileName);
            await Respond(response, 200, html, "text/html; charset=utf-8");
            return true;
        }

        private static string BuildLaunchPage(string tag, string token, string mode, string scheme, string package)
        {
            // The token is percent-encoded before it goes into the script. The tag is HTML-encoded
            // because it appears as page text.
            string escapedToken = Uri.EscapeDataString(token);
            string displayTag = WebUtility.HtmlEncode(tag ?? "");

            string modeLabel = mode == "register" ? "Привязка аккаунта" : mode == "login" ? "Восстановление аккаунта" : "Открыть в игре";
            string buttonLabel = mode == "register" ? "Привязать аккаунт" : mode == "login" ? "Восстановить аккаунт" : "Открыть в игре";
            // The icon is inserted unescaped because it is fixed markup chosen by mode, not user
            // data.
            string iconSvg = mode == "register"
                ? "<svg xmlns=\"http://www.w3.org/2000/svg\" fill=\"none\" viewBox=\"0 0 24 24\" stroke-width=\"1.5\" stroke=\"currentColor\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"M13.19 8.688a4.5 4.5 0 0 1 1.242 7.244l-4.5 4.5a4.5 4.5 0 0 1-6.364-6.364l1.757-1.757m13.35-.622 1.757-1.757a4.5 4.5 0 0 0-6.364-6.364l-4.5 4.5a4.5 4.5 0 0 0 1.242 7.244\" /></svg>"
                : mode == "login"
                ? "<svg xmlns=\"http://www.w3.org/2000/svg\" fill=\"none\" viewBox=\"0 0 24 24\" stroke-width=\"1.5\" stroke=\"currentColor\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"M15.75 5.25a3 3 0 0 1 3 3m3 0a6 6 0 0 1-7.029 5.912c-.563-.097-1.159.026-1.563.43L10.5 17.25H8.25v2.25H6v2.25H2.25v-2.818c0-.597.237-1.17.659-1.591l6.499-6.499c.404-.404.527-1 .43-1.563A6 6 0 0 1 21.75 8.25Z\" /></svg>"
                : "<svg xmlns=\"http://www.w3.org/2000/svg\" fill=\"none\" viewBox=\"0 0 24 24\" stroke-width=\"1.5\" stroke=\"currentColor\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"M5.25 5.653c0-.856.917-1.398 1.667-.986l11.54 6.347a1.125 1.125 0 0 1 0 1.972l-11.54 6.347a1.125 1.125 0 0 1-1.667-.986V5.653Z\" /></svg>";

            // Every occurrence of each placeholder in the template is replaced. Values placed in
            // script text go through EscapeJsString.
            return ReadHtmlFile("launch.html")
                .Replace("{{MODE_LABEL}}", WebUtility.HtmlEncode(modeLabel), StringComparison.Ordinal)
                .Replace("{{DISPLAY_TAG}}", displayTag, StringComparison.Ordinal)
                .Replace("{{BUTTON_LABEL}}", WebUtility.HtmlEncode(buttonLabel), StringComparison.Ordinal)
                .Replace("{{ICON_SVG}}", iconSvg, StringComparison.Ordinal)
                .Replace("{{TOKEN}}", EscapeJsString(escapedToken), StringComparison.Ordinal)
                .Replace("{{MODE}}", EscapeJsString(mode), StringComparison.Ordinal)
                .Replace("{{SCHEME}}", EscapeJsString(scheme), StringComparison.Ordinal)
                .Replace("{{PACKAGE}}", EscapeJsString(package), StringComparison.Ordinal);
        }

        private static string BuildErrorPage(string title, string description)
        {
            return ReadHtmlFile("error.html")
                .Replace("{{TITLE}}", WebUtility.HtmlEncode(title), StringComparison.Ordinal)
                .Replace("{{DESCRIPTION}}", WebUtility.HtmlEncode(description), StringComparison.Ordinal);
        }

        private static string BuildStaticPage(string fileName)
        {
            string content = ReadHtmlFile(fileName);
            // Only voucher.html gets scheme and package substituted; other static pages are served
            // unchanged.
            if (fileName.Equals("voucher.html", StringComparison.OrdinalIgnoreCase))
            {
                string scheme = Configuration.Instance?.AppScheme ?? "shiny";
                string package = Configuration.Instance?.AppPackage ?? "com.telrarix.shiny";
                content = content
                    .Replace("{{SCHEME}}", EscapeJsString(scheme), StringComparison.Ordinal)
                    .Replace("{{PACKAGE}}", EscapeJsString(package), StringComparison.Ordinal);
            }

            return content;
        }

        private static string ReadHtmlFile(string fileName)
        {
            // The file is read from disk on every request, so edited templates take effect without
            // a restart. A missing file throws, which HandleContext turns into a 500.
            string htmlsDirectory = Path.Combine(AppContext.BaseDirectory, "HTMLS");
            string fullPath = Path.Combine(htmlsDirectory, fileName);

            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("HTML template not found: " + fullPath);
            }

            return File.ReadAllText(fullPath, Encoding.UTF8);
        }

        private static string EscapeJsString(string value)
        {
            // Backslashes are doubled before quotes are escaped; otherwise the backslash added
            // before a quote would be doubled too. For example, a'b becomes a\'b.
            return value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal);
        }

        private static async Task Respond(HttpListenerResponse response, int statusCode, string content, string contentType = "text/html; charset=utf-8")
        {
            try
            {
                response.StatusCode = statusCode;
                response.ContentType = contentType;
                byte[] buf = Encoding.UTF8.GetBytes(content);
                // The length is the UTF-8 byte count, not the character count. Cyrillic text takes
                // two bytes per letter, so a six-letter word is twelve bytes.
                response.ContentLength64 = buf.Length;
                await response.OutputStream.WriteAsync(buf, 0, buf.Length);
            }
            finally
            {
                // Closing the output stream completes the response. Doing it in finally releases
                // the connection even if the write fails.
                try { response.OutputStream.Close(); } catch { }
            }
        }

        public static void Stop()
        {
            // Cancelling ends the accept loop's wait, and stopping the listener releases the port.
            // Both calls are null-conditional, so calling Stop before Start does nothing.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
        }
    }
}
