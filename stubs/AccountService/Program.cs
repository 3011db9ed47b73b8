// Stand-in for the outside servers the program and its libraries call, on 127.0.0.1 only:
// the account service (OAuth authorize page, code exchange, refresh and the identity API under /api),
// the diagnostics upload (/diagnostics, /health), the analytics mirror (/api/app-events, and PostHog's
// /capture/), RevenueCat's REST v1 (/v1/subscribers/...) and the Velopack update feed (/updates/, the
// files of stubs/update-feed). State lives in memory. Every account is unpaid and no trial is granted;
// only a test's own call to POST /test/accounts/{id}/paid makes an account paid.
// Run: dotnet run --project stubs/AccountService -- 5080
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

// Pages the browser opens: checkout and the subscription portal take no payment here.
static IResult Page(string title, string text) => Results.Content(
    $"<!doctype html><html><head><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>",
    "text/html");
app.MapGet("/checkout/{id}", (string id) => Page("Checkout (stand-in)", $"Checkout session {id}. The stand-in takes no payment; the account stays unpaid."));
app.MapGet("/portal/{id}", (string id) => Page("Subscription portal (stand-in)", $"Portal session {id}. There is no subscription to manage."));

// Velopack update feed: the files of stubs/update-feed.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "update-feed")),
    RequestPath = "/updates",
    ServeUnknownFileTypes = true,
});

Console.WriteLine($"Account service stand-in listening on {self}");
app.Run();
