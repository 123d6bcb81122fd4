// Stand-in for the multi-tenant WhatsApp gateway built on the Baileys library, and for the phone that scans its QR:
// the real gateway needs WhatsApp's servers and a linked phone. It keeps each tenant's session in memory, serves the
// routes that WhatsApp.Baileys calls, and prints the messages and files it is given instead of delivering them.
// POST /tenants/{id}/session/scan?qr=CODE plays the phone. Start: dotnet run -- --urls http://127.0.0.1:PORT --ApiKey KEY
using System.Collections.Concurrent;
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var apiKey = app.Configuration["ApiKey"];
var sessions = new ConcurrentDictionary<string, Session>();

Session NewQr() => new("QR", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
bool IsReady(string id) => sessions.GetValueOrDefault(id)?.Status == "READY";

app.Use(async (context, next) =>
{
    if (context.Request.Headers["x-api-key"] != apiKey) context.Response.StatusCode = 401;
    else await next();
});

app.MapGet("/test", (HttpRequest request) =>
    new Dictionary<string, string> { ["Client"] = request.Headers["x-client-name"].ToString() });

app.MapPost("/tenants/{id}/session/start", (string id) =>
{
    sessions.AddOrUpdate(id, _ => NewQr(), (_, session) => session.Status == "READY" ? session : NewQr());
    return new { ok = true };
});

app.MapGet("/tenants/{id}/session/status", (string id) =>
    new { status = sessions.GetValueOrDefault(id)?.Status ?? "DISCONNECTED" });

app.MapGet("/tenants/{id}/session/qr", (string id) => new { qr = sessions.GetValueOrDefault(id)?.Qr });

app.MapPost("/tenants/{id}/session/scan", (string id, string qr) =>
{
    var session = sessions.GetValueOrDefault(id);
    var ok = session is { Status: "QR" } && session.Qr == qr && sessions.TryUpdate(id, session with { Status = "READY" }, session);
    return new { ok };
});

app.MapPost("/tenants/{id}/messages", (string id, Message message) =>
{
    var ok = IsReady(id) && !string.IsNullOrEmpty(message.To) && !string.IsNullOrEmpty(message.Text);
    if (ok) Console.WriteLine($"message: tenant={id} to={message.To} text={message.Text}");
    return new { ok };
});

app.MapPost("/tenants/{id}/media", async (string id, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    string? to = form["to"], caption = form["caption"];
    var ok = IsReady(id) && file != null && !string.IsNullOrEmpty(to);
    if (ok) Console.WriteLine($"file: tenant={id} name={file!.FileName} bytes={file.Length} type={file.ContentType} to={to} caption={caption}");
    return new { ok };
});

app.MapPost("/tenants/{id}/logout", (string id) => new { ok = sessions.TryRemove(id, out _) });

app.Run();

record Session(string Status, string Qr);
record Message(string? To, string? Text);
