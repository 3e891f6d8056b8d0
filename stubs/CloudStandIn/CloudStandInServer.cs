// Stand-in for the suite's hosted backend, served on 127.0.0.1 so the suite and its tests never
// call a real host. It answers what the parts' client code sends:
//   /auth/v1/...          Supabase-style sign-in (GoTrue): password, sign-up, refresh, user, logout,
//                         PKCE authorize redirect and code exchange (007 SupabaseAuthClient);
//   /functions/v1/{name}  the edge functions the modules call with {action, ...} bodies
//                         (003 Library, 004 Synthesis sc-*, 006 Production uploads);
//   /rest/v1/...          PostgREST-style tables and RPCs (006 SqmRestClient and BCF sources);
//   /storage/v1/object/   the presigned upload (PUT) and download (GET) URLs it hands out;
//   license-activate, license-validate, org-entitlement: the licensing backend. As a licence
//                         server's stand-in it ALWAYS refuses and never mints an entitlement token.
// Organisations, their members and Production's per-organisation entitlement (a billing record that
// starts absent, so Production answers unpaid) are never written by the suite: a test sets them up
// in-process on CloudState (Join, EntitleProduction); REST refuses writes to the entitlement.
// Every store is in memory and starts empty: what one call writes, the next one reads.
// There is no moderator and no outside identity provider: a submitted contribution is approved at
// once, and the browser sign-in (authorize) signs in the account named by `email` (or one per provider).
// Start: `dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:54321`, or in-process
// with CloudStandInServer.StartAsync(0) (a free port).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace CloudStandIn;

public sealed class CloudStandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private CloudStandInServer(WebApplication app, string baseUrl, CloudState state)
    {
        _app = app;
        BaseUrl = baseUrl;
        State = state;
    }

    /// <summary>The URL the suite's placeholder base URLs are to be replaced with, e.g. http://127.0.0.1:54321.</summary>
    public string BaseUrl { get; }

    public CloudState State { get; }

    /// <summary>Starts the stand-in on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static async Task<CloudStandInServer> StartAsync(int port = 0, CloudState? state = null)
    {
        state ??= new CloudState();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        Map(app, state);
        await app.StartAsync().ConfigureAwait(false);
        string url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new CloudStandInServer(app, url.TrimEnd('/'), state);
    }

    public static void Map(WebApplication app, CloudState state)
    {
        AuthEndpoints.Map(app, state);
        RestEndpoints.Map(app, state);
        Functions.Map(app, state);
        Storage.Map(app, state);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>Presigned storage URLs served by the stand-in itself: PUT uploads bytes, GET reads them back.</summary>
public static class Storage
{
    private const string Prefix = "/storage/v1/object/";

    public static string Presign(CloudState s, string baseUrl, string key, bool put, int minutes = 60)
    {
        long exp = DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeSeconds();
        string path = string.Join('/', key.Split('/').Select(Uri.EscapeDataString));
        return $"{baseUrl}{Prefix}{path}?op={(put ? "put" : "get")}&exp={exp}&sig={Sign(s, key, put, exp)}";
    }

    private static string Sign(CloudState s, string key, bool put, long exp)
        => Convert.ToHexString(HMACSHA256.HashData(s.Secret, Encoding.UTF8.GetBytes($"{(put ? "put" : "get")}\n{key}\n{exp}")));

    private static bool Valid(CloudState s, HttpContext ctx, string key, bool put)
    {
        var q = ctx.Request.Query;
        return q["op"] == (put ? "put" : "get") && long.TryParse(q["exp"], out long exp)
            && exp >= DateTimeOffset.UtcNow.ToUnixTimeSeconds() && q["sig"] == Sign(s, key, put, exp);
    }

    public static void Map(WebApplication app, CloudState s)
    {
        app.MapPut(Prefix + "{**key}", async (string key, HttpContext ctx) =>
        {
            if (!Valid(s, ctx, key, true)) return Results.Text("<Error><Code>SignatureDoesNotMatch</Code></Error>", "application/xml", statusCode: 403);
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            lock (s.Gate) s.Blobs[key] = new Blob(ms.ToArray(), ctx.Request.ContentType ?? "application/octet-stream");
            return Results.Ok();
        });
        app.MapGet(Prefix + "{**key}", (string key, HttpContext ctx) =>
        {
            if (!Valid(s, ctx, key, false)) return Results.Text("<Error><Code>SignatureDoesNotMatch</Code></Error>", "application/xml", statusCode: 403);
            Blob? b;
            lock (s.Gate) s.Blobs.TryGetValue(key, out b);
            return b is null
                ? Results.Text("<Error><Code>NoSuchKey</Code></Error>", "application/xml", statusCode: 404)
                : Results.File(b.Bytes, b.ContentType, enableRangeProcessing: true);
        });
    }
}

/// <summary>Small helpers over System.Text.Json nodes, shared by the endpoint files.</summary>
public static class J
{
    public static string? Str(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Null => null,
        _ => n.ToJsonString(),
    };

    public static double? Num(JsonNode? n)
        => double.TryParse(Str(n), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;

    public static bool Bool(JsonNode? n) => Str(n) == "true";

    public static JsonNode? Clone(JsonNode? n) => n?.DeepClone();

    public static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.Select(Clone).ToArray());

    /// <summary>A copy of a stored row without its internal "_" fields.</summary>
    public static JsonObject Public(JsonObject row)
    {
        var o = new JsonObject();
        foreach (var (k, v) in row) if (!k.StartsWith('_')) o[k] = Clone(v);
        return o;
    }

    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(JsonNode n, int status = 200) => Results.Text(n.ToJsonString(Relaxed), "application/json", Encoding.UTF8, status);

    public static IResult Error(int status, string code, JsonObject? extra = null)
    {
        var o = extra ?? new JsonObject();
        o["error"] = code;
        return Json(o, status);
    }

    public static async Task<JsonNode?> ReadBody(HttpContext ctx)
    {
        using var r = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        string text = await r.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); } catch (JsonException) { return null; }
    }

    public static string BaseOf(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    /// <summary>One page of items from an offset cursor; the next cursor is null on the last page.</summary>
    public static (List<T> Items, string? Next) Page<T>(IEnumerable<T> all, string? cursor, int size)
    {
        int from = int.TryParse(cursor, out int c) ? c : 0;
        var list = all.Skip(from).Take(size + 1).ToList();
        bool more = list.Count > size;
        return (list.Take(size).ToList(), more ? (from + size).ToString(CultureInfo.InvariantCulture) : null);
    }
}
