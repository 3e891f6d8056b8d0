// /rest/v1 of the cloud stand-in (see CloudStandInServer.cs): PostgREST-style access to any table
// of the in-memory store (filters col=op.value, select= with embeds, order=, limit/offset or Range,
// Prefer: return=representation / count=exact), and the RPCs 006 Production calls. Production's
// entitlement record is read-only here: only the stand-in's own state (a test's call) sets it.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

public static class RestEndpoints
{
    private static readonly HashSet<string> Reserved = ["select", "order", "limit", "offset", "on_conflict", "columns"];

    private sealed record Sel(string Key, string Name, List<Sel>? Children);

    public static void Map(WebApplication app, CloudState s)
    {
        app.MapMethods("/rest/v1/{table}", ["GET", "POST", "PATCH", "DELETE"], async (string table, HttpContext ctx) =>
        {
            JsonNode? body = ctx.Request.Method is "POST" or "PATCH" ? await J.ReadBody(ctx) : null;
            lock (s.Gate)
            {
                var me = AuthEndpoints.Caller(s, ctx);
                if (me is null || !ctx.Request.Headers.ContainsKey("apikey"))
                    return PgError(401, "PGRST301", "JWT expired");
                if (table == CloudState.EntitlementTable && ctx.Request.Method != "GET")
                    return PgError(403, "42501", $"permission denied for table {table}");
                return ctx.Request.Method switch
                {
                    "GET" => Select(s, ctx, table, Filtered(s, ctx, table).ToList()),
                    "POST" => Insert(s, ctx, me, table, body),
                    "PATCH" => Update(s, ctx, table, body as JsonObject),
                    _ => Delete(s, ctx, table),
                };
            }
        });

        app.MapMethods("/rest/v1/rpc/{fn}", ["GET", "POST"], async (string fn, HttpContext ctx) =>
        {
            var args = ctx.Request.Method == "POST" ? await J.ReadBody(ctx) as JsonObject ?? new JsonObject() : new JsonObject();
            if (ctx.Request.Method == "GET")
                foreach (var (k, v) in ctx.Request.Query) if (!Reserved.Contains(k)) args[k] = v.ToString();
            lock (s.Gate)
            {
                var me = AuthEndpoints.Caller(s, ctx);
                if (me is null || !ctx.Request.Headers.ContainsKey("apikey"))
                    return PgError(401, "PGRST301", "JWT expired");
                JsonNode? result = ProductionRpc.Call(s, me, fn, args);
                if (result is null)
                    return PgError(404, "PGRST202", $"Could not find the function public.{fn} in the schema cache");
                return result is JsonArray rows ? Select(s, ctx, null, rows.OfType<JsonObject>().ToList()) : J.Json(result);
            }
        });
    }

    public static IResult PgError(int status, string code, string message, string? details = null)
        => J.Json(new JsonObject { ["code"] = code, ["message"] = message, ["details"] = details, ["hint"] = null }, status);

    // ------------------------------------------------------------------ reads

    private static IEnumerable<JsonObject> Filtered(CloudState s, HttpContext ctx, string table)
        => s.Table(table).Where(r => Matches(r, Filters(ctx, null)));

    /// <summary>The query's filters on the table itself (prefix null) or on one embedded table.</summary>
    private static List<(string Column, string Expr)> Filters(HttpContext ctx, string? prefix)
    {
        var list = new List<(string, string)>();
        foreach (var (key, values) in ctx.Request.Query)
        {
            // Keys ending in ".order" or ".limit" are skipped here and read nowhere else, so
            // embedded rows come back unordered and unlimited. PostgREST orders and limits an
            // embedded resource with them.
            if (Reserved.Contains(key) || key.EndsWith(".order") || key.EndsWith(".limit")) continue;
            int dot = key.LastIndexOf('.');
            string? owner = dot < 0 ? null : key[..dot];
            if (owner != prefix) continue;
            foreach (var v in values) list.Add((dot < 0 ? key : key[(dot + 1)..], v ?? ""));
        }
        return list;
    }

    private static bool Matches(JsonObject row, List<(string Column, string Expr)> filters)
        => filters.All(f => f.Column == "or" ? OrMatches(row, f.Expr) : Test(row[f.Column], f.Expr));

    /// <summary>or=(a.eq.1,b.is.null)</summary>
    private static bool OrMatches(JsonObject row, string expr)
        => SplitTop(expr.Trim().TrimStart('(').TrimEnd(')')).Any(part =>
        {
            int dot = part.IndexOf('.');
            return dot > 0 && Test(row[part[..dot]], part[(dot + 1)..]);
        });

    private static bool Test(JsonNode? v, string expr)
    {
        bool neg = expr.StartsWith("not.");
        if (neg) expr = expr[4..];
        int dot = expr.IndexOf('.');
        // A filter with no operator, or with an unknown one (the default arm below), simply
        // matches no row in this stub, whereas PostgREST rejects the request with a 400 error.
        if (dot < 0) return false;
        string op = expr[..dot], arg = expr[(dot + 1)..];
        string? sv = J.Str(v);
        bool r = op switch
        {
            "eq" => sv != null && Cmp(sv, arg) == 0,
            "neq" => sv != null && Cmp(sv, arg) != 0,
            "gt" => sv != null && Cmp(sv, arg) > 0,
            "gte" => sv != null && Cmp(sv, arg) >= 0,
            "lt" => sv != null && Cmp(sv, arg) < 0,
            "lte" => sv != null && Cmp(sv, arg) <= 0,
            "is" => arg == "null" ? sv is null : string.Equals(sv, arg, StringComparison.OrdinalIgnoreCase),
            "in" => sv != null && SplitTop(arg.Trim().TrimStart('(').TrimEnd(')')).Select(a => a.Trim('"')).Any(a => Cmp(sv, a) == 0),
            "like" or "ilike" => sv != null && Regex.IsMatch(sv, "^" + Regex.Escape(arg).Replace("\\*", ".*").Replace("%", ".*") + "$",
                op == "ilike" ? RegexOptions.IgnoreCase : RegexOptions.None),
            _ => false,
        };
        return neg ? !r : r;
    }

    private static int Cmp(string? a, string? b)
    {
        if (a is null || b is null) return a is null ? (b is null ? 0 : 1) : -1;
        if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) return x.CompareTo(y);
        if (Guid.TryParse(a, out var ga) && Guid.TryParse(b, out var gb)) return ga == gb ? 0 : string.CompareOrdinal(a, b);
        return string.CompareOrdinal(a, b);
    }

    private static List<string> SplitTop(string text)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '(') depth++;
            else if (!quoted && c == ')') depth--;
            else if (!quoted && c == ',' && depth == 0) { parts.Add(text[start..i].Trim()); start = i + 1; }
        }
        if (start < text.Length) parts.Add(text[start..].Trim());
        return parts.Where(p => p.Length > 0).ToList();
    }

    private static IEnumerable<JsonObject> Ordered(IEnumerable<JsonObject> rows, string? order)
    {
        if (string.IsNullOrEmpty(order)) return rows;
        IOrderedEnumerable<JsonObject>? sorted = null;
        foreach (string term in order.Split(','))
        {
            var bits = term.Split('.');
            string col = bits[0];
            // Only "desc" is read, so nullsfirst and nullslast are ignored. Nulls therefore sort
            // last ascending and first descending, which is PostgreSQL's default, but not what
            // PostgREST returns when those modifiers are given.
            bool desc = bits.Contains("desc");
            var cmp = Comparer<string?>.Create((a, b) => a is null && b is null ? 0 : a is null ? 1 : b is null ? -1 : Cmp(a, b));
            Func<JsonObject, string?> key = r => J.Str(r[col]);
            sorted = sorted is null
                ? (desc ? rows.OrderByDescending(key, cmp) : rows.OrderBy(key, cmp))
                : (desc ? sorted.ThenByDescending(key, cmp) : sorted.ThenBy(key, cmp));
        }
        return sorted ?? rows;
    }

    private static IResult Select(CloudState s, HttpContext ctx, string? table, List<JsonObject> rows)
    {
        var q = ctx.Request.Query;
        var ordered = Ordered(rows, q["order"]).ToList();
        int from = int.TryParse(q["offset"], out int off) ? off : 0, count = int.TryParse(q["limit"], out int lim) ? lim : int.MaxValue;
        var range = Regex.Match(ctx.Request.Headers["Range"].ToString(), @"^(\d+)-(\d+)$");
        if (range.Success)
        {
            from = int.Parse(range.Groups[1].Value);
            count = Math.Min(count, int.Parse(range.Groups[2].Value) - from + 1);
        }
        var page = ordered.Skip(from).Take(count).ToList();
        var sel = ParseSelect(q["select"]);
        var result = new JsonArray(page.Select(r => (JsonNode)Shape(s, ctx, table, r, sel)).ToArray());
        bool exact = ctx.Request.Headers["Prefer"].ToString().Contains("count=exact");
        string to = page.Count == 0 ? "*" : $"{from}-{from + page.Count - 1}";
        ctx.Response.Headers["Content-Range"] = $"{to}/{(exact ? ordered.Count.ToString(CultureInfo.InvariantCulture) : "*")}";
        return J.Json(result);
    }

    private static List<Sel>? ParseSelect(string? select)
    {
        if (string.IsNullOrWhiteSpace(select)) return null;
        var list = new List<Sel>();
        foreach (string item in SplitTop(select))
        {
            string text = item, key;
            int paren = text.IndexOf('(');
            string head = paren < 0 ? text : text[..paren];
            int colon = head.IndexOf(':');
            string name = colon < 0 ? head : head[(colon + 1)..];
            // A "!hint" and a "::cast" are cut off, so the column comes back as stored rather than
            // cast as PostgREST would.
            name = name.Split('!')[0].Split("::")[0].Trim();
            key = colon < 0 ? name : head[..colon].Trim();
            list.Add(new Sel(key, name, paren < 0 ? null : ParseSelect(text[(paren + 1)..text.LastIndexOf(')')]) ?? [new Sel("*", "*", null)]));
        }
        return list;
    }

    private static string Last(string table) => table.Split('_')[^1];

    private static JsonObject Shape(CloudState s, HttpContext ctx, string? table, JsonObject row, List<Sel>? sel)
    {
        if (sel is null) return J.Public(row);
        var o = new JsonObject();
        foreach (var c in sel)
        {
            if (c.Name == "*") { foreach (var (k, v) in J.Public(row)) o[k] = J.Clone(v); continue; }
            if (c.Children is null) { o[c.Key] = J.Clone(row[c.Name]); continue; }
            // Embeds are joined by naming alone: the table's last underscore-separated segment
            // plus "_id" (sqm_bcf_topic gives topic_id). PostgREST uses the foreign keys it reads
            // from the schema.
            string parentKey = Last(c.Name) + "_id";
            if (row.ContainsKey(parentKey))
            {
                var target = s.Find(c.Name, J.Str(row[parentKey]));
                o[c.Key] = target is null ? null : Shape(s, ctx, c.Name, target, c.Children);
                continue;
            }
            string fk = Last(table ?? "") + "_id", id = J.Str(row["id"]) ?? "";
            var filters = Filters(ctx, c.Name);
            var children = s.Table(c.Name).Where(r => J.Str(r[fk]) == id && Matches(r, filters));
            o[c.Key] = new JsonArray(children.Select(r => (JsonNode)Shape(s, ctx, c.Name, r, c.Children)).ToArray());
        }
        return o;
    }

    // ------------------------------------------------------------------ writes

    private static bool Representation(HttpContext ctx) => ctx.Request.Headers["Prefer"].ToString().Contains("return=representation");

    private static IResult Written(CloudState s, HttpContext ctx, string table, List<JsonObject> rows, int status)
    {
        if (!Representation(ctx)) return Results.StatusCode(status == 200 ? 204 : status);
        var sel = ParseSelect(ctx.Request.Query["select"]);
        return J.Json(new JsonArray(rows.Select(r => (JsonNode)Shape(s, ctx, table, r, sel)).ToArray()), status);
    }

    private static IResult Insert(CloudState s, HttpContext ctx, Account me, string table, JsonNode? body)
    {
        var incoming = body is JsonArray arr ? arr.OfType<JsonObject>().ToList() : body is JsonObject one ? [one] : [];
        if (incoming.Count == 0) return PgError(400, "PGRST102", "Empty or invalid json");
        // on_conflict is ignored and resolution=ignore-duplicates is not read, so any clash
        // without merge gives 409, where PostgREST would skip the duplicate row.
        bool merge = ctx.Request.Headers["Prefer"].ToString().Contains("resolution=merge-duplicates");
        var rows = s.Table(table);
        var written = new List<JsonObject>();
        var pending = new List<JsonObject>();
        foreach (var input in incoming)
        {
            var row = (JsonObject)input.DeepClone();
            row["id"] ??= CloudState.NewId();
            var clash = rows.Concat(pending).FirstOrDefault(r => Duplicate(r, row));
            if (clash != null && merge)
            {
                foreach (var (k, v) in row) clash[k] = J.Clone(v);
                written.Add(clash);
                continue;
            }
            if (clash != null)
                return PgError(409, "23505", $"duplicate key value violates unique constraint \"{table}_pkey\"", $"Key (id)=({J.Str(row["id"])}) already exists.");
            if (MissingParent(s, row) is { } fk)
                return PgError(409, "23503", $"insert or update on table \"{table}\" violates foreign key constraint \"{table}_{fk}_fkey\"",
                    $"Key ({fk})=({J.Str(row[fk])}) is not present in the referenced table.");
            string now = s.Now();
            row["created_at"] ??= now;
            row["updated_at"] ??= now;
            if (table == "sqm_bcf_topic" && row["ref_no"] is null)
                row["ref_no"] = rows.Concat(pending).Where(r => J.Str(r["bcf_id"]) == J.Str(row["bcf_id"])).Select(r => (int)(J.Num(r["ref_no"]) ?? 0)).DefaultIfEmpty(0).Max() + 1;
            pending.Add(row);
            written.Add(row);
        }
        rows.AddRange(pending);
        foreach (var row in pending) ProductionRpc.Inserted(s, me, table, row);
        return Written(s, ctx, table, written, 201);
    }

    /// <summary>Same id, or the same guid under the same parent (topic, session or organisation).</summary>
    private static bool Duplicate(JsonObject a, JsonObject b)
    {
        if (J.Str(a["id"]) == J.Str(b["id"])) return true;
        if (b["guid"] is null || J.Str(a["guid"]) != J.Str(b["guid"])) return false;
        string? scope = new[] { "topic_id", "bcf_id", "org_id" }.FirstOrDefault(k => b[k] != null);
        return scope is null || J.Str(a[scope]) == J.Str(b[scope]);
    }

    /// <summary>A "x_id" column that names a row of a filled table ending in "_x" which is not there.</summary>
    private static string? MissingParent(CloudState s, JsonObject row)
    {
        foreach (var (k, v) in row)
        {
            if (!k.EndsWith("_id") || J.Str(v) is not { } id) continue;
            // A reference is checked only against tables that already hold rows, so an id pointing
            // into an empty table is accepted. PostgreSQL rejects any key missing from the
            // referenced table.
            var targets = s.TableNames.Where(t => Last(t) + "_id" == k && s.HasRows(t)).ToList();
            if (targets.Count > 0 && !targets.Any(t => s.Find(t, id) != null)) return k;
        }
        return null;
    }

    private static IResult Update(CloudState s, HttpContext ctx, string table, JsonObject? patch)
    {
        if (patch is null) return PgError(400, "PGRST102", "Empty or invalid json");
        var rows = Filtered(s, ctx, table).ToList();
        string now = s.Now();
        foreach (var row in rows)
        {
            foreach (var (k, v) in patch) row[k] = J.Clone(v);
            if (row.ContainsKey("updated_at") && !patch.ContainsKey("updated_at")) row["updated_at"] = now;
        }
        return Written(s, ctx, table, rows, 200);
    }

    private static IResult Delete(CloudState s, HttpContext ctx, string table)
    {
        var rows = Filtered(s, ctx, table).ToList();
        s.Table(table).RemoveAll(rows.Contains);
        return Written(s, ctx, table, rows, 200);
    }
}
