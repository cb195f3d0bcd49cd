/*
 * Stand-in for the ReBlocks website, a server that cannot be had here; run it with
 * `--urls http://127.0.0.1:5080`. `POST /play` takes a session JSON (the website's Play button),
 * keeps it under a new one-time ticket (giving a multiplayer session a fresh token) and answers the
 * Play link. It serves the launcher API: redeem, catalog hat parts from the blank placeholders in
 * hats/, the release ZIP given as `--release <zip> --version <x.y.z>`, and the dedicated WebSocket,
 * which stands in for the game server by answering each binary message with the same bytes.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

WebApplication app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets();
ConcurrentDictionary<string, JsonObject> sessions = new();
ConcurrentDictionary<string, bool> tokens = new();
string? release = app.Configuration["release"] is string given ? Path.GetFullPath(given) : null;
// The release file is fixed for the site's lifetime, so its manifest is read once.
object? manifest = release is null ? null : new
{
    version = app.Configuration["version"],
    sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(release))),
    size = new FileInfo(release).Length,
};

app.MapPost("/play", (JsonObject session, HttpRequest request) =>
{
    string ticket = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    if (session["multiplayer"] is JsonObject multiplayer)
    {
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        multiplayer["token"] = token;
        tokens[token] = true;
    }
    sessions[ticket] = session;
    string origin = $"{request.Scheme}://{request.Host}/";
    return $"reblocks://join?ticket={ticket}&api={Uri.EscapeDataString(origin)}";
});

app.MapPost("/api/launcher/redeem", (JsonObject body) =>
    sessions.TryRemove((string?)body["ticket"] ?? "", out JsonObject? session)
        ? Results.Json(session) : Results.Unauthorized());

app.MapGet("/api/launcher/hat/{key}/{part}.{extension}", (string key, int part, string extension) =>
{
    string file = Path.Combine(AppContext.BaseDirectory, "hats", $"{key}-{part}.{extension}");
    return extension is "mesh" or "png" && File.Exists(file) ? Results.File(file) : Results.NotFound();
});

app.MapGet("/api/launcher/release", () => manifest is null ? Results.NotFound() : Results.Json(manifest));

app.MapGet("/api/launcher/download", () =>
    release is null ? Results.NotFound() : Results.File(release, "application/zip"));

app.Map("/api/launcher/dedicated", async (HttpContext context) =>
{
    string authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization["Bearer ".Length..]))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    byte[] buffer = new byte[65536];
    while (true)
    {
        WebSocketReceiveResult message = await socket.ReceiveAsync(buffer, context.RequestAborted);
        if (message.MessageType == WebSocketMessageType.Close) break;
        await socket.SendAsync(new ArraySegment<byte>(buffer, 0, message.Count),
            message.MessageType, message.EndOfMessage, context.RequestAborted);
    }
    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
});

app.Run();
