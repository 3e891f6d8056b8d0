// /functions/v1/{name} of the cloud stand-in (see CloudStandInServer.cs): the dispatcher, the shared
// call context, and the licensing functions, which always refuse.
using System.Text.Json.Nodes;

namespace CloudStandIn;

/// <summary>One function call: the parsed body, the signed-in caller and the store.</summary>
public sealed class Call(CloudState s, HttpContext http, JsonObject body, Account me)
{
    public CloudState S { get; } = s;
    public HttpContext Http { get; } = http;
    public JsonObject B { get; } = body;
    public Account Me { get; } = me;
    public string Action => Str("action") ?? "";

    public string? Str(string key) => J.Str(B[key]) is { Length: > 0 } v ? v : null;
    public int Int(string key, int fallback) => J.Num(B[key]) is { } d ? (int)d : fallback;
    public string Url(string key, bool put) => Storage.Presign(S, J.BaseOf(Http), key, put);
    public string? GetUrl(string? key) => key is null ? null : Url(key, false);

    /// <summary>Public profile of an account as the clients' actor maps read it.</summary>
    public JsonObject Actor(string? userId)
    {
        var a = S.AccountById(userId);
        return new JsonObject { ["name"] = a?.DisplayName, ["displayName"] = a?.DisplayName, ["avatarUrl"] = a is null ? null : J.Str(a.Metadata["avatar_url"]) };
    }

    public JsonObject Actors(IEnumerable<string?> userIds)
    {
        var o = new JsonObject();
        foreach (string id in userIds.OfType<string>().Distinct()) o[id] = Actor(id);
        return o;
    }
}

public static class Functions
{
    private static readonly Dictionary<string, Func<Call, IResult>> Handlers = new(StringComparer.Ordinal);

    static Functions()
    {
        // The licensing backend's stand-in never grants a licence and never mints a token.
        Handlers["license-activate"] = _ => J.Error(403, "license_not_found");
        Handlers["license-validate"] = _ => J.Error(403, "license_not_found");
        Handlers["org-entitlement"] = _ => J.Error(403, "no_org");
        LibraryFunctions.Register(Handlers);
        OrgLibraryFunctions.Register(Handlers);
        SynthesisFunctions.Register(Handlers);
        ProductionFunctions.Register(Handlers);
    }

    /// <summary>Functions that answer with the publishable key alone.</summary>
    private static readonly HashSet<string> Anonymous = ["app-config"];

    public static void Map(WebApplication app, CloudState s)
    {
        app.MapPost("/functions/v1/{name}", async (string name, HttpContext ctx) =>
        {
            var body = await J.ReadBody(ctx);
            lock (s.Gate)
            {
                if (!Handlers.TryGetValue(name, out var handler)) return J.Error(404, "function_not_found");
                if (!ctx.Request.Headers.ContainsKey("apikey")) return J.Error(401, "no_api_key");
                var me = AuthEndpoints.Caller(s, ctx);
                if (me is null && !Anonymous.Contains(name)) return J.Error(401, "unauthorized");
                if (body is not JsonObject o) return J.Error(400, "bad_json");
                return handler(new Call(s, ctx, o, me!));
            }
        });
    }
}
