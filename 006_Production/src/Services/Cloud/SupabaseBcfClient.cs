/*
 * Sends PostgREST reads, writes and RPC calls through one SqmRestClient and returns each answer as
 * a status and a JSON payload. Reads through GetAsync or GetAllAsync pass through Observe, which
 * caches the organisation ids from a successful sqm_entitled_orgs read, tagged with the current
 * user. MayWriteTo answers from that cache and, when it belongs to someone else or is empty,
 * starts a paged read and waits up to five seconds. The user tag and the id set are replaced
 * together under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Production.Infrastructure.DI;
using Production.Services.Data.Supabase;
using Serilog;

namespace Production.Services.Cloud;

/// <summary>
/// PostgREST access to the BCF tables (<c>sqm_bcf*</c>) over the shared
/// <see cref="SqmRestClient"/> transport. Every call answers <c>(status, payload)</c>; a
/// transport failure is status 0.
/// </summary>
public sealed class SupabaseBcfClient
{
    private const string EntitledOrgsRpc = "rpc/sqm_entitled_orgs";
    /// <summary>
    /// How long MayWriteTo blocks on the entitlement read before answering false.
    /// </summary>
    private static readonly TimeSpan EntitlementWait = TimeSpan.FromSeconds(5);

    private readonly ISupabaseAuthService _auth;
    private readonly SqmRestClient _rest;
    private readonly object _gate = new();
    /// <summary>
    /// The user id, in D format, that _writable belongs to; null before the first successful read.
    /// </summary>
    private string? _writableFor;
    private HashSet<Guid> _writable = new();

    public SupabaseBcfClient(ISupabaseAuthService auth) : this(auth, null) { }

    internal SupabaseBcfClient(ISupabaseAuthService auth, SqmRestClient? rest)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _rest = rest ?? new SqmRestClient(auth, ProductionBackend.Url, ProductionBackend.PublishableKey);
    }

    /// <summary>The signed-in user's id; <see cref="Guid.Empty"/> when signed out.</summary>
    public Guid CurrentUserId =>
        Guid.TryParse(_auth.IsAuthenticated ? _auth.CurrentUser?.Id : null, out var id) ? id : Guid.Empty;

    /// <summary>
    /// Whether the signed-in user may write into an organisation: only the organisations
    /// <c>sqm_entitled_orgs</c> lists. The list is read once per user and kept.
    /// </summary>
    public bool MayWriteTo(Guid orgId)
    {
        // An empty org id or a signed-out user is refused with no network call.
        if (orgId == Guid.Empty) return false;
        string? user = CurrentUserId == Guid.Empty ? null : CurrentUserId.ToString("D");
        if (user == null) return false;
        // A cache for this same user answers at once; one for another user falls through to a
        // fresh read.
        lock (_gate)
        {
            if (_writableFor == user) return _writable.Contains(orgId);
        }
        try
        {
            // The read runs on the thread pool and is waited on; its result is not used, because
            // GetAllAsync hands a successful answer to Observe, which refills the cache.
            var read = Task.Run(() => GetAllAsync(EntitledOrgsRpc, CancellationToken.None));
            // After five seconds the answer is false, though the read keeps running and may still
            // fill the cache for a later call.
            if (!read.Wait(EntitlementWait)) return false;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "SupabaseBcfClient: entitled organisations could not be read");
            return false;
        }
        // The user is checked again, so a failed read, or a cache filled for someone who signed in
        // meanwhile, gives false.
        lock (_gate) { return _writableFor == user && _writable.Contains(orgId); }
    }

    public async Task<(int Status, JToken Payload)> GetAsync(string pathAndQuery, CancellationToken ct)
    {
        var r = await _rest.SendAsync(HttpMethod.Get, pathAndQuery, null, false, null, null, ct).ConfigureAwait(false);
        Observe(pathAndQuery, r.Status, r.Body);
        return (r.Status, r.Body);
    }

    /// <summary>Every row of a read, page after page (<see cref="PostgrestPaging"/>), as one array.</summary>
    public async Task<(int Status, JToken Payload)> GetAllAsync(string pathAndQuery, CancellationToken ct)
    {
        var all = new JArray();
        int pages = 0;
        while (true)
        {
            // Each request starts its range at the number of rows gathered so far, so after one
            // full page of PageSize rows the next starts at offset PageSize.
            var r = await _rest.SendAsync(HttpMethod.Get, pathAndQuery, null, true, null,
                PostgrestPaging.RangeHeaderValue(all.Count, PostgrestPaging.PageSize), ct).ConfigureAwait(false);
            pages++;
            // A non-2xx status or a non-array body ends the read with that answer, dropping rows
            // from earlier pages.
            if (r.Status is < 200 or >= 300 || r.Body is not JArray page)
                return (r.Status, r.Body);
            foreach (var row in page) all.Add(row);
            // A missing total, or one above int.MaxValue, reaches NeedsAnotherPage as null.
            int? total = r.TotalCount is long t && t <= int.MaxValue ? (int)t : null;
            if (!PostgrestPaging.NeedsAnotherPage(page.Count, all.Count, total, PostgrestPaging.PageSize)) break;
            // Past the page cap the rows gathered so far are still returned as status 200.
            if (PostgrestPaging.CapReached(pages))
            {
                Log.Warning("SupabaseBcfClient: read of {Path} stopped at {Pages} pages", pathAndQuery, pages);
                break;
            }
        }
        Observe(pathAndQuery, 200, all);
        return (200, all);
    }

    public Task<(int Status, JToken Payload)> PostAsync(string table, JObject body, bool returnRepresentation, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, table, body, returnRepresentation, ct);

    public Task<(int Status, JToken Payload)> PostAsync(string table, JArray body, bool returnRepresentation, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, table, body, returnRepresentation, ct);

    public Task<(int Status, JToken Payload)> DeleteAsync(string path, bool returnRepresentation, CancellationToken ct) =>
        SendAsync(HttpMethod.Delete, path, null, returnRepresentation, ct);

    public async Task<(int Status, JToken Payload)> RpcAsync(string fn, JObject args, CancellationToken ct)
    {
        // A null argument object is sent as an empty JSON object; RPC answers do not go through
        // Observe.
        var r = await _rest.SendAsync(HttpMethod.Post, "rpc/" + fn, args ?? new JObject(), false, null, null, ct).ConfigureAwait(false);
        return (r.Status, r.Body);
    }

    private async Task<(int Status, JToken Payload)> SendAsync(HttpMethod method, string path, JToken? body, bool returnRepresentation, CancellationToken ct)
    {
        // The PostgREST Prefer value decides whether the written rows come back or the body stays
        // minimal.
        var r = await _rest.SendAsync(method, path, body, false,
            returnRepresentation ? "return=representation" : "return=minimal", null, ct).ConfigureAwait(false);
        return (r.Status, r.Body);
    }

    /// <summary>Keeps the entitled organisations whenever they are read, whoever reads them.</summary>
    private void Observe(string path, int status, JToken? body)
    {
        if (!path.StartsWith(EntitledOrgsRpc, StringComparison.Ordinal)) return;
        if (status is < 200 or >= 300 || body is not JArray rows) return;
        // Rows without a parseable org_id are dropped, and duplicates collapse in the set.
        var ids = rows.OfType<JObject>()
            .Select(r => Guid.TryParse((string?)r["org_id"], out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).ToHashSet();
        // The cache is tagged with whoever is signed in when the answer arrives; MayWriteTo never
        // compares against a null tag, since it returns early when signed out.
        string? user = CurrentUserId == Guid.Empty ? null : CurrentUserId.ToString("D");
        lock (_gate) { _writableFor = user; _writable = ids; }
    }
}
