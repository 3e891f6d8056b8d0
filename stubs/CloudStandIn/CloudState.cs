// In-memory store of the cloud stand-in (see CloudStandInServer.cs): accounts and sign-in sessions,
// generic tables of JSON rows, and uploaded blobs. One lock guards all of it. Organisations, their
// members and Production's entitlement are never created by the suite itself: a test sets them up
// in-process (Join, EntitleProduction); the entitlement cannot be written over REST.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed record Blob(byte[] Bytes, string ContentType);

public sealed class Account
{
    public string Id { get; } = Guid.NewGuid().ToString("D");
    public required string Email { get; init; }
    public required string Password { get; set; }
    public JsonObject Metadata { get; set; } = new();
    public string Provider { get; init; } = "email";
    public string CreatedAt { get; init; } = "";

    public string DisplayName
        => J.Str(Metadata["full_name"]) ?? J.Str(Metadata["name"]) ?? J.Str(Metadata["display_name"]) ?? Email;

    public string Handle => Email.Split('@')[0].ToLowerInvariant();
}

public sealed class AuthSession
{
    public required Account User { get; init; }
    public required string AccessToken { get; set; }
    public required string RefreshToken { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class CloudState
{
    private readonly Dictionary<string, List<JsonObject>> _tables = new(StringComparer.Ordinal);
    private long _lastTicks;

    public object Gate { get; } = new();
    public byte[] Secret { get; } = RandomNumberGenerator.GetBytes(32);

    /// <summary>How long an access token lives; a short value makes clients refresh at once.</summary>
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, AuthSession> AccessTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, AuthSession> RefreshTokens { get; } = new(StringComparer.Ordinal);
    /// <summary>PKCE authorization codes: code → (account, S256 challenge).</summary>
    public Dictionary<string, (Account User, string Challenge)> AuthCodes { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Blob> Blobs { get; } = new(StringComparer.Ordinal);

    public List<JsonObject> Table(string name)
    {
        if (!_tables.TryGetValue(name, out var rows)) _tables[name] = rows = new List<JsonObject>();
        return rows;
    }

    public bool HasRows(string name) => _tables.TryGetValue(name, out var rows) && rows.Count > 0;

    public IEnumerable<string> TableNames => _tables.Keys;

    public Account? AccountById(string? id) => Accounts.Values.FirstOrDefault(a => a.Id == id);

    /// <summary>UTC now in Postgres' text form; strictly increasing, so rows sort by creation.</summary>
    public string Now()
    {
        long ticks = Math.Max(DateTime.UtcNow.Ticks, _lastTicks + 10);
        _lastTicks = ticks;
        return new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);
    }

    public static string NewId() => Guid.NewGuid().ToString("D");

    /// <summary>Adds a row, giving it an id when it has none.</summary>
    public JsonObject Insert(string table, JsonObject row)
    {
        row["id"] ??= NewId();
        Table(table).Add(row);
        return row;
    }

    public JsonObject? Find(string table, string? id)
        => id is null ? null : Table(table).FirstOrDefault(r => J.Str(r["id"]) == id);

    public IEnumerable<JsonObject> Where(string table, string column, string? value)
        => Table(table).Where(r => J.Str(r[column]) == value);

    /// <summary>Production's billing record: one row per organisation that bought it (status active or pending_init).</summary>
    public const string EntitlementTable = "sqm_org_entitlement";

    /// <summary>Adds a member to the named organisation of the Library (created on first use); returns the organisation's id.</summary>
    public string Join(string orgName, string userId, string role, bool pending = false)
    {
        lock (Gate)
        {
            var org = Where("organizations", "name", orgName).FirstOrDefault()
                      ?? Insert("organizations", new JsonObject { ["name"] = orgName, ["slug"] = orgName.ToLowerInvariant().Replace(' ', '-'), ["plan"] = "team" });
            Insert("org_members", new JsonObject { ["orgId"] = J.Clone(org["id"]), ["userId"] = userId, ["role"] = role, ["pending"] = pending });
            return J.Str(org["id"])!;
        }
    }

    /// <summary>Sells Production to an organisation (named here when the store has no row for it yet);
    /// a pending one is bought but not set up yet.</summary>
    public void EntitleProduction(string orgId, string name, bool pendingSetup = false)
    {
        lock (Gate)
        {
            if (Find("organizations", orgId) is null) Insert("organizations", new JsonObject { ["id"] = orgId, ["name"] = name });
            Table(EntitlementTable).RemoveAll(r => J.Str(r["org_id"]) == orgId);
            Insert(EntitlementTable, new JsonObject { ["org_id"] = orgId, ["status"] = pendingSetup ? "pending_init" : "active" });
        }
    }
}
