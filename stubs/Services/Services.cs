// Stands in for every outside service of AI-Phone, all on this machine: the HTTP ones on http://localhost:3000
// (OpenAI REST and realtime under /v1, Flowise under /api/v1/prediction, n8n under /webhook, MCP at /mcp,
// the program's backend under /api/user) and SMTP on 127.0.0.1:2525. This file: start and stop, the shared
// helpers, and the Flowise, n8n and backend routes.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns;

public sealed class Services : IAsyncDisposable
{
    public const string Url = "http://localhost:3000";
    static int counter;

    readonly WebApplication app;
    readonly MailServer mail;

    Services(WebApplication app, MailServer mail) { this.app = app; this.mail = mail; }

    /// <summary>Starts all services on this machine, keeping their data in dataDir.</summary>
    public static async Task<Services> StartAsync(string dataDir)
    {
        string data = Path.GetFullPath(dataDir);
        foreach (var sub in new[] { "users", "calllogs", "status", "mails" }) Directory.CreateDirectory(Path.Combine(data, sub));

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(3000));
        builder.Services.AddMcpServer().WithHttpTransport().WithTools<McpTools>();
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            try { await next(); }
            finally { Log($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}"); }
        });
        app.Use(async (ctx, next) => // OpenAI: any bearer key is good, none is not
        {
            string auth = ctx.Request.Headers.Authorization.ToString();
            if (ctx.Request.Path.StartsWithSegments("/v1") && !(auth.StartsWith("Bearer ") && auth[7..].Trim().Length > 0))
                await OpenAIRest.Error(401, "You didn't provide an API key.").ExecuteAsync(ctx);
            else await next();
        });
        app.UseWebSockets();

        OpenAIRest.Map(app);
        app.Map("/v1/realtime", RealtimeSession.Handle);
        app.MapMcp("/mcp");
        app.MapPost("/api/v1/prediction/{id?}", Flowise);
        app.MapPost("/webhook/{id}", N8n);
        app.MapGet("/api/user/{key}", (string key) =>
            SafeName(key) && File.Exists(Path.Combine(data, "users", key + ".json"))
                ? Results.Text(File.ReadAllText(Path.Combine(data, "users", key + ".json")), "application/json")
                : Results.Json(new JsonObject { ["error"] = "unknown user key" }, statusCode: 404));
        app.MapPost("/api/user/{key}/calllogs", (string key, HttpRequest req) => Store(req, key, Path.Combine(data, "calllogs"), JsonValueKind.Array));
        app.MapPost("/api/user/{key}/status", (string key, HttpRequest req) => Store(req, key, Path.Combine(data, "status"), JsonValueKind.Object));

        await app.StartAsync();
        MailServer mail;
        try { mail = await MailServer.StartAsync(Path.Combine(data, "mails")); }
        catch { await app.DisposeAsync(); throw; }
        Log($"services up: HTTP {Url}, SMTP 127.0.0.1:{MailServer.Port}, data {data}");
        return new Services(app, mail);
    }

    public async ValueTask DisposeAsync()
    {
        await mail.DisposeAsync();
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>services [dataDir]: runs until Ctrl+C.</summary>
    public static async Task<int> Main(string[] args)
    {
        Services services;
        try { services = await StartAsync(args.Length > 0 ? args[0] : "stubs-data"); }
        catch (Exception e) { Log($"cannot start: {e.Message}"); return 1; }
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        services.app.Lifetime.ApplicationStopping.Register(() => stop.TrySetResult());
        await stop.Task;
        await services.DisposeAsync();
        Log("services stopped");
        return 0;
    }

    public static void Log(string line) => Console.WriteLine($"[services {DateTime.Now:HH:mm:ss.fff}] {line}");

    /// <summary>A unique file stem: the time and a running number.</summary>
    public static string Stamp() => $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref counter)}";

    /// <summary>The request body as JSON, or null when it is not JSON.</summary>
    public static async Task<JsonNode> ReadJson(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); }
        catch (JsonException) { return null; }
    }

    static bool SafeName(string key) => Regex.IsMatch(key, @"^[\w-][\w.-]*$");

    // Flowise prediction: {"question", "overrideConfig":{"sessionId"}} -> {"text"}
    static async Task<IResult> Flowise(HttpRequest req, string id)
    {
        var body = await ReadJson(req) as JsonObject;
        if ((string)body?["question"] is not { } question)
            return Results.Json(new JsonObject { ["message"] = "question is missing" }, statusCode: 400);
        string session = (string)body["overrideConfig"]?["sessionId"] ?? (string)body["sessionId"] ?? Guid.NewGuid().ToString();
        return Results.Json(new JsonObject { ["text"] = Assistant.Answer(question).Text, ["question"] = question, ["chatId"] = id, ["sessionId"] = session });
    }

    // n8n chat trigger webhook: {"sessionId","action":"sendMessage","chatInput"} -> {"message"}
    static async Task<IResult> N8n(HttpRequest req)
    {
        if ((string)(await ReadJson(req) as JsonObject)?["chatInput"] is not { } input)
            return Results.Json(new JsonObject { ["message"] = "chatInput is missing" }, statusCode: 400);
        return Results.Json(new JsonObject { ["message"] = Assistant.Answer(input).Text });
    }

    // the backend's call logs and status logs: kept as files
    static async Task<IResult> Store(HttpRequest req, string key, string folder, JsonValueKind kind)
    {
        var body = await ReadJson(req);
        if (!SafeName(key) || body == null || body.GetValueKind() != kind)
            return Results.Json(new JsonObject { ["ok"] = false, ["error"] = $"expected a JSON {kind.ToString().ToLowerInvariant()}" }, statusCode: 400);
        string path = Path.Combine(folder, $"{key}-{Stamp()}.json");
        await File.WriteAllTextAsync(path, body.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return Results.Json(new JsonObject { ["ok"] = true });
    }
}
