/*
 * Runs the SCID HTTP service on port 7787 and handles the account sign-in and sign-up endpoints,
 * passing every other /api path to SCIDApi.Handle. Each request's query and body are flattened
 * into one case-insensitive string dictionary that every handler reads. Sign-in takes two calls.
 * First, login or create stores a pin through SCIDSessions and sends it. Then the matching confirm
 * checks the pin, loads or creates the SCIDAccount, links a game account found by the caller's IP
 * among live sessions, and returns the scid and its token. Handler replies are JSON envelopes with
 * a status flag.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Logging;
using Telrarix.Laser.Server.Networking.Session;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;
using System.Net;
using System.Text.Json;

namespace Telrarix.Laser.Server.SCID;

public static class SCIDStart
{
    /// <summary>
    /// Serializes appends to scid.log across concurrent requests.
    /// </summary>
    private static readonly object LogSync = new();

    public static void Start()
    {
        // The host runs on a task that is never awaited, so Start returns at once; failures while
        // building or running it only reach the outer catch and the log.
        _ = Task.Run(async () =>
        {
            try
            {
                var builder = WebApplication.CreateBuilder();
                builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Error);
                builder.WebHost.ConfigureKestrel(options =>
                {
                    // HTTPS is used only when both PEM files exist and load; otherwise the same
                    // port serves plain HTTP.
                    options.ListenAnyIP(7787, listenOptions =>
                    {
                        string certPath = "/etc/letsencrypt/live/scid.example/fullchain.pem";
                        string keyPath = "/etc/letsencrypt/live/scid.example/privkey.pem";

                        if (File.Exists(certPath) && File.Exists(keyPath))
                        {
                            try
                            {
                                var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(certPath, keyPath);
                                listenOptions.UseHttps(cert);
                                Log("[SCID] Using direct HTTPS certificate from " + certPath);
                            }
                            catch (Exception ex)
                            {
                                Log($"[SCID] Failed to load SSL certificate: {ex.Message}. Listening on HTTP.");
                            }
                        }
                        else
                        {
                            Log("[SCID] Certificate not found at /etc/letsencrypt/live/scid.example/. Listening on HTTP 7787 (ready for Nginx reverse proxy on 443).");
                        }
                    });
                });
                var app = builder.Build();
                // The client's address as the reverse proxy on this machine forwards it; X-Forwarded-For from anyone else is ignored.
                app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor });
                // Runs after the forwarded-headers step, so it and every later handler see the
                // forwarded client address. Only non-GET requests and /api paths are traced, which
                // leaves /health out of the log.
                app.Use(async (context, next) =>
                {
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    var method = context.Request.Method;
                    var path = context.Request.Path.ToString();
                    if (method != "GET" || path.StartsWith("/api")) Log($"request {method} {path}");
                    try
                    {
                        await next();
                        if (method != "GET" || path.StartsWith("/api")) Log($"response {method} {path} status={context.Response.StatusCode} elapsedMs={timer.Elapsed.TotalMilliseconds:F1}");
                    }
                    catch (Exception ex)
                    {
                        Log($"request {method} {path} failed after {timer.Elapsed.TotalMilliseconds:F1}ms: {ex}");
                        if (!context.Response.HasStarted)
                        {
                            // An unhandled error gets the same status/error envelope the handlers
                            // use, with HTTP 200, but only if nothing was written yet; otherwise
                            // the partial response stands.
                            context.Response.StatusCode = StatusCodes.Status200OK;
                            await Results.Content(JsonSerializer.Serialize(new { status=false,error="server_error" }), "application/json; charset=utf-8").ExecuteAsync(context);
                        }
                        Log($"response {method} {path} status={context.Response.StatusCode} elapsedMs={timer.Elapsed.TotalMilliseconds:F1}");
                    }
                });
                SCIDAssets.Register(app);
                app.MapGet("/health", () => Results.Json(new { status =  true, service = "scid", timestamp = DateTime.UtcNow }));
                RegisterRoutes(app);
                Log("API is running on port 7787 (domain: scid.example)");
                await app.RunAsync();
            }
            catch (Exception ex)
            {
                Log($"Fatal error: {ex}");
            }
        });
    }

    /// <summary>
    /// Writes to the console first, then appends to scid.log beside the binaries, so a file error
    /// never throws into a request.
    /// </summary>
    internal static void Log(string message)
    {
        var line = $"[{DateTime.UtcNow:O}] [SCID] {message}";
        Console.WriteLine(line);
        try
        {
            lock (LogSync) File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "scid.log"), line + Environment.NewLine);
        }
        catch
        {
            // Console remains the logging sink when the process work directory is not writable.
        }
    }

    private static void RegisterRoutes(WebApplication app)
    {
        // A single catch-all route for GET and POST. Slashes are trimmed, so /api/account/login/
        // matches "account/login", and matching is exact and case-sensitive. The body is parsed
        // before dispatch, so SCIDApi.Handle gets the same dictionary.
        app.MapMethods("/api/{**path}", ["GET", "POST"], async (HttpRequest request, string path) =>
        {
            path = (path ?? string.Empty).Trim('/');

            Log($"route {request.Method} /api/{path}");

            var body = await ReadBody(request);

            Log($"route body keys={(body.Count == 0 ? "<empty>" : string.Join(",", body.Keys))}");

            return path switch
            {
                "account/login" => await SCIDLogin(request, body),
                "account/login.validate" => SCIDLoginValidate(body),
                "account/login.confirm" => SCIDLoginConfirm(request, body),
                "account/create" => await SCIDCreate(request, body),
                "account/create.confirm" => SCIDCreateConfirm(request, body),
                "account/tokenLogin.validate" => SCIDTokenLoginValidate(request, body),
                "account/tokenLogin.confirm" => SCIDTokenLoginConfirm(request, body),
                _ => SCIDApi.Handle(request, path, body)
            };
        });
    }

    /// <summary>
    /// A missing identity or a refused rate-limit check returns before any pin exists, so rejected
    /// calls create no session and send nothing. The false flag matches the one login.validate and
    /// login.confirm pass; the create flow uses true.
    /// </summary>
    private static async Task<IResult> SCIDLogin(HttpRequest request, Dictionary<string, string> body)
    {
        var identity = GetIdentity(body);
        if (identity == null)
        {
            Log("login rejected: missing email/phone");
            return Fail("invalid_identity");
        }
        if (!SCIDRateLimiter.AllowCodeRequest(request, identity)) return Fail("rate_limited");
        var pin = SCIDSessions.Create(identity, false);
        Log($"[DEV] PIN для {identity} created");
SCIDEmailSender.SendCode(identity, pin);
return Ok();
    }

    private static IResult SCIDLoginValidate(Dictionary<string, string> body)
    {
        var identity = GetIdentity(body);
        if (identity == null || !SCIDSessions.Validate(identity, Get(body, "pin"), false)) return Fail("invalid_pin");
        var account = SCIDBase.LoadByIdentity(identity);
        return Ok(new { emailMarketingPermission = true, marketingConsents = (object)null });
    }

    private static IResult SCIDLoginConfirm(HttpRequest request, Dictionary<string, string> body)
    {
        var identity = GetIdentity(body);
        if (identity == null) return Fail("invalid_pin");
        // Passes if SCIDSessions already reports the identity as validated; otherwise the pin in
        // this body is checked.
        var validated = SCIDSessions.IsValidated(identity, false) || SCIDSessions.Validate(identity, Get(body, "pin"), false);
        if (!validated) return Fail("invalid_pin");
        var account = SCIDBase.LoadByIdentity(identity);
        var created = account == null;
        var gameAccount = GetGameAccount(request);
        // An identity without an account is registered here. An existing account whose
        // GameAccountId is 0 is linked to the game account found for this connection and saved.
        if (created) account = CreateAccount(identity, gameAccount);
        if (account.GameAccountId == 0 && gameAccount != null)
        {
            account.GameAccountId = gameAccount.AccountId;
            account.GamePassToken = gameAccount.PassToken;
            SCIDBase.Save(account);
        }
        if (created && gameAccount != null)
            AddRegistrationSkinNotification(gameAccount);
        Log($"login.confirm identity={identity} created={created}");
        SCIDSessions.Remove(identity);
        // bindToken is sent only when GameAccountId is not positive.
        return account.GameAccountId > 0 ? Ok(new { scid = account.Scid, scidToken = account.ScidToken }) : Ok(new { scid = account.Scid, scidToken = account.ScidToken, bindToken = account.BindToken });
    }

    private static async Task<IResult> SCIDCreate(HttpRequest request, Dictionary<string, string> body)
    {
        var identity = GetIdentity(body);
        if (identity == null) return Fail("invalid_identity");
        // A known identity goes down the login path, which runs its own rate-limit check, so the
        // check below applies only to new identities.
        if (SCIDBase.LoadByIdentity(identity) != null) return await SCIDLogin(request, body);
        if (!SCIDRateLimiter.AllowCodeRequest(request, identity)) return Fail("rate_limited");
        var pin = SCIDSessions.Create(identity, true);
        Log($"[DEV] PIN для {identity} created");
SCIDEmailSender.SendCode(identity, pin);
return Ok();
    }

    private static IResult SCIDCreateConfirm(HttpRequest request, Dictionary<string, string> body)
    {
        var identity = GetIdentity(body);
        if (identity == null || !SCIDSessions.Validate(identity, Get(body, "pin"), true)) return Fail("invalid_pin");
        var account = SCIDBase.LoadByIdentity(identity);
        // If an account appeared for this identity after the code was sent, confirm fails with
        // account_exists instead of creating a second one.
        if (account != null) return Fail("account_exists");
        var gameAccount = GetGameAccount(request);
        Log($"create.confirm gameAccount={gameAccount?.AccountId.ToString() ?? "null"}");
        account = CreateAccount(identity, gameAccount);
        if (gameAccount != null)
            AddRegistrationSkinNotification(gameAccount);
        SCIDSessions.Remove(identity);
        return account.GameAccountId > 0 ? Ok(new { scid = account.Scid, scidToken = account.ScidToken }) : Ok(new { scid = account.Scid, scidToken = account.ScidToken, bindToken = account.BindToken });
    }

    /// <summary>
    /// A null account does nothing, and any exception is only logged, so the calling confirm still
    /// succeeds.
    /// </summary>
    internal static void AddRegistrationSkinNotification(Account gameAccount)
    {
        try
        {
            if (gameAccount != null)
            {
                Accounts.Save(gameAccount);
            }
        }
        catch (Exception e)
        {
            Log("AddRegistrationSkinNotification warning: " + e.Message);
        }
    }

    private static IResult SCIDTokenLoginValidate(HttpRequest request, Dictionary<string, string> body)
    {
        // Both token endpoints rely on SCIDAuthentication.FromRequest: validate reports only
        // whether it found an account, and confirm returns that account's scid and token.
        return SCIDAuthentication.FromRequest(request, body) == null ? Fail("invalid_token") : Ok();
    }
    private static IResult SCIDTokenLoginConfirm(HttpRequest request, Dictionary<string, string> body)
    {
        var account = SCIDAuthentication.FromRequest(request, body);
        if (account == null) return Fail("invalid_token");
        return Ok(new { scid = account.Scid, scidToken = account.ScidToken });
    }

    /// <summary>
    /// Scid is "scid_" plus a 32-hex-digit GUID, and BindToken is another such GUID. Without a game
    /// account, GameAccountId stays 0 and GamePassToken stays null. The token is built last because
    /// it embeds Scid and GameAccountId.
    /// </summary>
    private static SCIDAccount CreateAccount(string identity, Account gameAccount = null)
    {
        var account = new SCIDAccount { Identity = identity, Scid = "scid_" + Guid.NewGuid().ToString("N"), BindToken = Guid.NewGuid().ToString("N"), GameAccountId = gameAccount?.AccountId ?? 0, GamePassToken = gameAccount?.PassToken };
        account.ScidToken = CreateToken(account);
        SCIDBase.Create(account);
        return account;
    }
    /// <summary>
    /// Shaped like a JWT: a base64url header {"typ":"none"}, a base64url payload, and an empty part
    /// after the final dot. In the payload, m joins the two ints LogicLongUtil takes from
    /// GameAccountId with a hyphen.
    /// </summary>
    private static string CreateToken(SCIDAccount account)
    {
        var header = Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(new {typ="none"}));
        var payload = Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes<object>(new {s=account.Scid,iss="laser",t="prod",m=$"{Telrarix.Laser.Logic.Util.LogicLongUtil.GetHigherInt(account.GameAccountId)}-{Telrarix.Laser.Logic.Util.LogicLongUtil.GetLowerInt(account.GameAccountId)}"}));
        return header + "." + payload + ".";
    }
    /// <summary>
    /// Returns null when the request has no remote address, when no session's socket address
    /// matches it, or when the matched session has no Home.
    /// </summary>
    private static Account GetGameAccount(HttpRequest request)
    {
        var remoteAddress = request.HttpContext.Connection.RemoteIpAddress;
        if (remoteAddress == null) return null;
        var session = Sessions.Find(s =>
        {
            if (s?.Connection?.Socket?.RemoteEndPoint is not IPEndPoint endPoint) return false;
            return endPoint.Address.Equals(remoteAddress);
        });
        return session?.Home != null ? Accounts.Load(session.Home.Avatar.AccountId) : null;
    }
    /// <summary>
    /// Email wins over phone. Email is trimmed and lowercased; phone is only trimmed, so " +100 "
    /// becomes "phone:+100". A whitespace-only email falls through to phone, and null means neither
    /// was given.
    /// </summary>
    private static string GetIdentity(Dictionary<string, string> body) { var e = Get(body, "email")?.Trim().ToLowerInvariant(); if (!string.IsNullOrEmpty(e)) return "email:" + e; var p = Get(body, "phone")?.Trim(); return string.IsNullOrEmpty(p) ? null : "phone:" + p; }
    private static string Get(Dictionary<string, string> body, string key) => body.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Query values go in first, and body values with the same key overwrite them. Only one body
    /// format is read: form, else JSON, else raw text.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadBody(HttpRequest request)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in request.Query) result[parameter.Key] = parameter.Value.ToString();
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            foreach (var parameter in form) result[parameter.Key] = parameter.Value.ToString();
            return result;
        }
        if (request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Malformed JSON is logged, and the query values already collected are still returned.
            try
            {
                using var document = await JsonDocument.ParseAsync(request.Body);
                // Only an object root is read. Strings are unwrapped and other values keep their
                // JSON text, so 5 becomes "5" and a nested object stays raw JSON.
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (var property in document.RootElement.EnumerateObject())
                        result[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? string.Empty : property.Value.GetRawText();
            }
            catch (JsonException exception)
            {
                Log($"invalid JSON body: {exception.Message}");
            }
            return result;
        }
        // Any other content type is read as URL-encoded text, so a=1&b=2 yields keys a and b.
        if (request.Body.CanRead)
        {
            using var reader = new StreamReader(request.Body);
            var rawBody = await reader.ReadToEndAsync();
            var parameters = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(rawBody);
            foreach (var parameter in parameters) result[parameter.Key] = parameter.Value.ToString();
        }
        return result;
    }

    /// <summary>
    /// Handler replies are status true alone, status true with the payload under data, or status
    /// false with an error code.
    /// </summary>
    private static IResult Ok() => JsonBody(new { status = true });
    private static IResult Ok(object data) => JsonBody(new { status = true, data });
    private static IResult Fail(string error) => JsonBody(new { status = false, error });

    /// <summary>
    /// Uses default JsonSerializer options, so property names appear exactly as written in the
    /// anonymous objects.
    /// </summary>
    private static IResult JsonBody(object value)
    {
        return Results.Content(JsonSerializer.Serialize(value), "application/json; charset=utf-8");
    }
}
