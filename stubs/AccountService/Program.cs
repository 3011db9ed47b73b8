// Stand-in for the outside servers the program and its libraries call, on 127.0.0.1 only: the account
// service (OAuth authorize page, code exchange, refresh and the identity API under /api), the diagnostics
// upload (/diagnostics, /health), error reports (/api/errors, /api/geo), the analytics mirror
// (/api/app-events, and PostHog's /capture/), RevenueCat's REST v1 (/v1/subscribers/...) and the Velopack
// update feed (/updates/, the files of stubs/update-feed). State lives in memory. Every account is unpaid
// and no trial is granted: only a test's own call to POST /test/accounts/{id}/paid makes an account paid,
// and only its call to POST /test/accounts/{id}/trial gives an account a trial.
// Run: dotnet run --project stubs/AccountService -- 5080
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var app = builder.Build();
app.Use(async (ctx, next) => { await next(); Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}"); });
var self = $"http://127.0.0.1:{port}";

var paid = new ConcurrentDictionary<string, DateTimeOffset>(); // account id -> paid until
var trials = new ConcurrentDictionary<string, Trial>(); // account id -> the trial a test set
var appEvents = new ConcurrentQueue<JsonNode?>();

static string NewId(int bytes = 16) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

// Diagnostics upload: a multipart report (metadata + blob) answered with a short code.
app.MapMethods("/health", ["GET", "HEAD"], () => Results.Ok(new { ok = true }));
app.MapPost("/diagnostics", async (HttpRequest req) =>
{
    if (!req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
        return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    var form = await req.ReadFormAsync();
    if (form.Files.GetFile("blob") is null || string.IsNullOrEmpty(form["metadata"]))
        return Results.Json(new { error = "metadata and blob are required" }, statusCode: 400);
    return Results.Ok(new { short_code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)) });
});

// Analytics: the identity mirror keeps the events; PostHog's capture just accepts them.
app.MapPost("/api/app-events", async (HttpRequest req) =>
{
    appEvents.Enqueue(await JsonNode.ParseAsync(req.Body));
    return Results.Accepted();
});
app.MapPost("/capture/", () => Results.Ok(new { status = 1 }));
app.MapGet("/test/app-events", () => Results.Json(appEvents.ToArray()));

// Error reports (the error firehose) are accepted; the region probe knows no region.
app.MapPost("/api/errors", () => Results.Accepted());
app.MapGet("/api/geo", () => Results.Json(new { country = (string?)null, eu = false }));

// RevenueCat REST v1: a subscriber has the shared entitlement only while its account is paid.
JsonObject Subscriber(string appUserId)
{
    var entitlements = new JsonObject();
    if (paid.TryGetValue(appUserId, out var until))
        entitlements["bravely_premium"] = new JsonObject { ["expires_date"] = Iso(until), ["product_identifier"] = "bravely_premium_monthly" };
    return new JsonObject
    {
        ["request_date"] = Iso(DateTimeOffset.UtcNow),
        ["subscriber"] = new JsonObject { ["original_app_user_id"] = appUserId, ["entitlements"] = entitlements },
    };
}
app.MapGet("/v1/subscribers/{id}", (string id) => Results.Text(Subscriber(id).ToJsonString(), "application/json"));
app.MapPost("/v1/subscribers/identify", async (HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    var id = (string?)body?["new_app_user_id"];
    return string.IsNullOrEmpty(id)
        ? Results.Json(new { code = 7225, message = "new_app_user_id is required" }, statusCode: 400)
        : Results.Text(Subscriber(id).ToJsonString(), "application/json");
});

// The only way an account becomes paid: a test's own call.
app.MapPost("/test/accounts/{id}/paid", (string id) =>
{
    paid[id] = DateTimeOffset.UtcNow.AddDays(30);
    return Results.Ok(new { account_id = id, paid_until = Iso(paid[id]) });
});

// A trial only through a test's own call: a no-card 24-hour trial ending at expires_at (past or future),
// with one extension available or not. Body: {"expires_at": "...", "extension_available": true}.
app.MapPost("/test/accounts/{id}/trial", (string id, JsonObject body) =>
{
    var expires = DateTimeOffset.Parse((string?)body["expires_at"] ?? throw new BadHttpRequestException("expires_at is required"));
    trials[id] = new Trial(expires.AddHours(-24), expires, null, (bool?)body["extension_available"] ?? false);
    return Results.Json(new { account_id = id, trial = TrialOf(id) });
});
// The trial object the library parses, computed from the trial's state and the current time.
object? TrialOf(string id) => trials.TryGetValue(id, out var t)
    ? new { active = t.ExpiresAt > DateTimeOffset.UtcNow, kind = "no_cc_24h", started_at = Iso(t.StartedAt), expires_at = Iso(t.ExpiresAt),
        extended_at = t.ExtendedAt is { } at ? Iso(at) : null, extension_available = t.ExtensionAvailable }
    : null;

// Sign-in: the authorize page is a form; submitting it signs in (or creates) the account of that email
// and redirects to the loopback redirect_uri with a one-time code and the same state.
var codes = new ConcurrentDictionary<string, Grant>();
var sessions = new ConcurrentDictionary<string, Account>(); // session and app-data tokens
var refreshTokens = new ConcurrentDictionary<string, Account>();
var installTokens = new ConcurrentDictionary<string, InstallToken>();

static Account AccountFor(string email) =>
    new("ba_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..16].ToLowerInvariant(), email.Trim());
static bool IsLoopback(string? uri) => Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "http" && u.IsLoopback;
static IResult Error(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);
static string Hidden(string name, string? value) => $"<input type=\"hidden\" name=\"{name}\" value=\"{WebUtility.HtmlEncode(value)}\">";

app.MapGet("/oauth/authorize", (HttpRequest req) =>
{
    var q = req.Query;
    if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]) || !IsLoopback(q["redirect_uri"]))
        return Page("Sign-in refused", "The request needs response_type=code, an S256 code_challenge and a loopback redirect_uri.", 400);
    return Results.Content("<!doctype html><html><head><title>Sign in (stand-in)</title></head><body><h1>Sign in (stand-in)</h1>" +
        $"<p>Client {WebUtility.HtmlEncode(q["client_id"])}, provider {WebUtility.HtmlEncode(q["provider"].ToString() is { Length: > 0 } p ? p : "any")}.</p>" +
        "<form method=\"post\" action=\"/oauth/authorize\"><label>Email <input type=\"email\" name=\"email\" value=\"tester@example.com\"></label>" +
        Hidden("redirect_uri", q["redirect_uri"]) + Hidden("state", q["state"]) + Hidden("code_challenge", q["code_challenge"]) +
        "<button type=\"submit\">Sign in</button></form></body></html>", "text/html");
});
app.MapPost("/oauth/authorize", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string redirect = form["redirect_uri"].ToString(), email = form["email"].ToString();
    if (!IsLoopback(redirect) || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(form["code_challenge"]))
        return Page("Sign-in refused", "An email, a code_challenge and a loopback redirect_uri are required.", 400);
    var code = NewId();
    codes[code] = new Grant(AccountFor(email), form["code_challenge"].ToString(), redirect, DateTimeOffset.UtcNow.AddMinutes(5));
    return Results.Redirect($"{redirect}{(redirect.Contains('?') ? '&' : '?')}code={code}&state={Uri.EscapeDataString(form["state"].ToString())}");
});

// Sessions: the code exchange checks the PKCE verifier and redirect_uri; refresh rotates the refresh token.
object Session(Account a)
{
    var (token, refresh) = ("bas_" + NewId(), "rt_" + NewId());
    sessions[token] = a;
    refreshTokens[refresh] = a;
    var entitlements = paid.TryGetValue(a.Id, out var until)
        ? new object[] { new { lookup_key = "bravely_premium", expires_at = Iso(until), will_renew = true, product_id = "bravely_premium_monthly", store = "stand-in" } }
        : [];
    return new { token, refresh_token = refresh, expires_at = Iso(DateTimeOffset.UtcNow.AddHours(1)), absolute_expires_at = Iso(DateTimeOffset.UtcNow.AddDays(30)),
        bravely_account_id = a.Id, email = a.Email, active_entitlements = entitlements };
}
app.MapPost("/api/app-sessions/exchange", (JsonObject body) =>
{
    if ((string?)body["code"] is not { } code || !codes.TryRemove(code, out var grant) || grant.Expires < DateTimeOffset.UtcNow)
        return Error(400, "invalid_grant", "Unknown or expired code.");
    if ((string?)body["redirect_uri"] != grant.RedirectUri)
        return Error(400, "invalid_grant", "redirect_uri differs from the authorize request.");
    var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes((string?)body["code_verifier"] ?? "")));
    return challenge == grant.Challenge ? Results.Json(Session(grant.Account)) : Error(400, "invalid_grant", "code_verifier does not match.");
});
app.MapPost("/api/app-sessions/refresh", (JsonObject body) =>
    (string?)body["refresh_token"] is { } rt && refreshTokens.TryRemove(rt, out var a)
        ? Results.Json(Session(a))
        : Error(401, "invalid_grant", "Unknown refresh token."));

// Signed-in calls carry "Bearer <token>" or "DPoP <token>" (the DPoP proof is not checked here).
IResult Signed(HttpRequest req, Func<Account, object> answer)
{
    var auth = req.Headers.Authorization.ToString();
    return auth.IndexOf(' ') is > 0 and var sp && sessions.TryGetValue(auth[(sp + 1)..], out var a)
        ? Results.Json(answer(a))
        : Error(401, "unauthorized", "Missing or unknown session token.");
}
string[] ActiveKeys(Account a) => paid.ContainsKey(a.Id) ? ["bravely_premium"] : [];
app.MapGet("/api/whoami", (HttpRequest req) => Signed(req, a => new { bravely_account_id = a.Id, email = a.Email, fetched_at = Iso(DateTimeOffset.UtcNow) }));
app.MapGet("/api/entitlements", (HttpRequest req, string? app_slug) => Signed(req, a => new
{
    taldato_id = a.Id, app_slug, active_entitlements = ActiveKeys(a), active = paid.ContainsKey(a.Id),
    subscription = paid.TryGetValue(a.Id, out var until) ? new { active = true, platform = "stand-in", expires_at = Iso(until) } : null,
    trial = TrialOf(a.Id), fetched_at = Iso(DateTimeOffset.UtcNow), cache_ttl_seconds = 60,
}));
app.MapGet("/api/account/entitlements", (HttpRequest req) => Signed(req, a => new
{
    bravely_account_id = a.Id, active_entitlements = ActiveKeys(a),
    apps = ActiveKeys(a).Select(k => new { app_slug = "bravely", lookup_key = k, expires_at = Iso(paid[a.Id]), source = "stand-in" }),
}));

// Trials and claims: the stand-in starts no trial; it extends a test's trial once, by 24 hours, only when
// the test's call made an extension available.
app.MapPost("/api/trial/start", (HttpRequest req, JsonObject body) => Signed(req, a => new
{
    ok = false, taldato_id = a.Id, app_slug = (string?)body["app_slug"], status = "not_eligible", error = "trial_unavailable",
    trial = TrialOf(a.Id) ?? new { active = false }, active_entitlements = ActiveKeys(a),
}));
app.MapPost("/api/trial/extend", (HttpRequest req, JsonObject body) => Signed(req, a =>
{
    var extended = trials.TryGetValue(a.Id, out var t) && t.ExtensionAvailable
        && trials.TryUpdate(a.Id, t with { ExpiresAt = t.ExpiresAt.AddHours(24), ExtendedAt = DateTimeOffset.UtcNow, ExtensionAvailable = false }, t);
    return new
    {
        ok = extended, taldato_id = a.Id, app_slug = (string?)body["app_slug"], status = extended ? "extended" : "not_eligible",
        error = extended ? null : "extension_unavailable", trial = TrialOf(a.Id) ?? new { active = false }, active_entitlements = ActiveKeys(a),
    };
}));
app.MapPost("/api/entitlements/self-claim", () => Error(403, "not_self_claimable", "The stand-in grants no offer."));
app.MapPost("/api/claims/consume", () => Error(404, "claim_not_found", "The stand-in holds no claims."));

// Offer setup: the plainest setup for the asking app and platform (without one, the library shows only
// the reduced doors: no trial door, no extension door).
app.MapGet("/api/offer-setup", (string app, string platform) =>
    Results.Json(new { schema = 1, app, platform, setup = $"{app}.{platform}:stand-in" }));

// Checkout and portal answer a page on this server; app-data tokens are session tokens of their own.
app.MapPost("/api/checkout/sessions", (HttpRequest req) => Signed(req, _ => new { checkout_url = $"{self}/checkout/{NewId(8)}" }));
app.MapPost("/api/subscription/portal", (HttpRequest req) => Signed(req, _ => new { url = $"{self}/portal/{NewId(8)}" }));
app.MapPost("/api/app-data/token", (HttpRequest req) => Signed(req, a =>
{
    var token = "adt_" + NewId();
    sessions[token] = a;
    return new { token };
}));

// Install tokens of the signed-in account.
app.MapPost("/api/install-tokens", (HttpRequest req, JsonObject body) => Signed(req, a =>
{
    var t = new InstallToken(a, NewId(6), (string?)body["label"], DateTimeOffset.UtcNow,
        DateTimeOffset.UtcNow.AddMinutes((int?)body["expires_in_minutes"] ?? 60 * 24), (int?)body["max_uses"]);
    installTokens[t.Id] = t;
    return new { ok = true, code = t.Id, expires_at = Iso(t.ExpiresAt) };
}));
app.MapGet("/api/install-tokens", (HttpRequest req) => Signed(req, a => new
{
    tokens = installTokens.Values.Where(t => t.Owner.Id == a.Id)
        .Select(t => new { id = t.Id, label = t.Label, created_at = Iso(t.CreatedAt), expires_at = Iso(t.ExpiresAt), uses = 0, max_uses = t.MaxUses }),
}));
app.MapPost("/api/install-tokens/revoke", (HttpRequest req, JsonObject body) => Signed(req, a => new
{
    revoked = installTokens.Values.Count(t => t.Owner.Id == a.Id && ((string?)body["id"] is not { } id || t.Id == id) && installTokens.TryRemove(t.Id, out _)),
}));

// Pages the browser opens: checkout and the subscription portal take no payment here.
static IResult Page(string title, string text, int status = 200) => Results.Content(
    $"<!doctype html><html><head><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>",
    "text/html", Encoding.UTF8, status);
app.MapGet("/checkout/{id}", (string id) => Page("Checkout (stand-in)", $"Checkout session {id}. The stand-in takes no payment; the account stays unpaid."));
app.MapGet("/portal/{id}", (string id) => Page("Subscription portal (stand-in)", $"Portal session {id}. There is no subscription to manage."));

// Velopack update feed: the files of stubs/update-feed.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "update-feed")),
    RequestPath = "/updates",
    ServeUnknownFileTypes = true,
});

await app.StartAsync();
Console.WriteLine($"Account service stand-in listening on {self}");
await app.WaitForShutdownAsync();

record Account(string Id, string Email);
record Grant(Account Account, string Challenge, string RedirectUri, DateTimeOffset Expires);
record Trial(DateTimeOffset StartedAt, DateTimeOffset ExpiresAt, DateTimeOffset? ExtendedAt, bool ExtensionAvailable);
record InstallToken(Account Owner, string Id, string? Label, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt, int? MaxUses);
