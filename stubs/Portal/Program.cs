/*
 * Stand-in for the company portal at https://pridatro.example, which can't be had on this machine.
 * It serves only what the desktop client calls, over HTTPS on 127.0.0.1:443 with the certificate
 * that setup.sh makes. The start page signs the visitor in with a session cookie; the notifications
 * and the client version are read from data files at each request.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

const string SessionCookie = "portal_session";
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;
var notificationsPath = Setting("PORTAL_NOTIFICATIONS_FILE", "notifications.json");
var versionPath = Setting("PORTAL_VERSION_FILE", "client-version.json");
var certificate = X509Certificate2.CreateFromPemFile(
    Setting("PORTAL_CERT_FILE", "/usr/local/share/ca-certificates/pridatro.example.crt"),
    Setting("PORTAL_KEY_FILE", "/etc/ssl/private/pridatro.example.key"));

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var sessions = new ConcurrentDictionary<string, DateTime>();

IResult Page(string heading, string text) =>
    Results.Content($"<!DOCTYPE html><html><body><h1>{WebUtility.HtmlEncode(heading)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>", "text/html; charset=utf-8");

// The portal's own sign-in is not rebuilt: opening the start page signs the visitor in.
app.MapGet("/pwa-start", (HttpContext context) =>
{
    var id = Guid.NewGuid().ToString("N");
    sessions[id] = DateTime.UtcNow;
    context.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true, Secure = true, Path = "/" });
    return Page("Portal", "Signed in.");
});

app.MapGet("/api/notifications", (HttpContext context, int? limit) =>
{
    if (!context.Request.Cookies.TryGetValue(SessionCookie, out var id) || !sessions.ContainsKey(id)) return Results.Unauthorized();
    var data = JsonNode.Parse(File.ReadAllText(notificationsPath))!.AsObject();
    var items = data["items"]?.AsArray() ?? [];
    string[] fields = ["id", "title", "message", "linkUrl", "isRead", "createdAtUtc"];
    return Results.Json(new
    {
        unreadCount = items.Count(item => item?["isRead"]?.GetValue<bool>() != true),
        chatUnreadCount = data["chatUnreadCount"]?.DeepClone(),
        ticketActionableCount = data["ticketActionableCount"]?.DeepClone(),
        items = items.Take(limit ?? items.Count).Select(item => new JsonObject(fields.Select(f => KeyValuePair.Create(f, item?[f]?.DeepClone())))),
    });
});

app.MapGet("/health", () => Results.Ok());
app.MapGet("/apps/client-version.json", () => Results.Content(File.ReadAllText(versionPath), "application/json"));
// The tray menu's pages and the links of notifications.
app.MapGet("/{**path}", (HttpContext context) => Page(context.Request.Path, "Portal page."));

app.Run();
