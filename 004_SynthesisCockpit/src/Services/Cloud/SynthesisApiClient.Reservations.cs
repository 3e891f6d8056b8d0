using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// sc-requests / sc-reservations / sc-sitechecks client methods.
/// </summary>
internal sealed partial class SynthesisApiClient
{
    // ======================================================= requests

    /// <summary>Create an open/modification request. Returns the request row.</summary>
    public async Task<ScResult<ScRequest>> CreateRequestAsync(
        string projectId, string type, string? reservationId, string? lotCode,
        string? level, string? desiredDims, string? locationText, string? reason,
        CancellationToken ct = default)
    {
        // Optional fields that are null, empty or whitespace-only are left out of the body, not
        // sent empty.
        var body = new JObject { ["action"] = "create", ["projectId"] = projectId, ["type"] = type };
        if (!string.IsNullOrWhiteSpace(reservationId)) body["reservationId"] = reservationId;
        if (!string.IsNullOrWhiteSpace(lotCode)) body["lotCode"] = lotCode;
        if (!string.IsNullOrWhiteSpace(level)) body["level"] = level;
        if (!string.IsNullOrWhiteSpace(desiredDims)) body["desiredDims"] = desiredDims;
        if (!string.IsNullOrWhiteSpace(locationText)) body["locationText"] = locationText;
        if (!string.IsNullOrWhiteSpace(reason)) body["reason"] = reason;
        var (status, j) = await CallAsync("sc-requests", body, ct).ConfigureAwait(false);
        // The row is parsed before the status check. Success needs both a 200 and a "request"
        // object.
        var row = ScRequest.From(j?["request"] as JObject);
        if (status == 200 && row != null)
            return ScResult<ScRequest>.Success(row, status);
        return ScResult<ScRequest>.Fail(ErrOf(j, status), status);
    }

    /// <summary>Owner accepts a modification request. Returns the updated
    /// reservation; a failure still carries the current row when one came back.</summary>
    public async Task<ScResult<ScReservation>> AcceptModificationAsync(
        string projectId, string requestId, CancellationToken ct = default)
    {
        var (status, j) = await CallAsync("sc-requests", new JObject
        {
            ["action"] = "acceptModification", ["projectId"] = projectId, ["requestId"] = requestId,
        }, ct).ConfigureAwait(false);
        // conflict responses carry the current row as `current`.
        JToken? row = j?["reservation"] ?? j?["current"];
        // "reservation" is preferred; "current" is the fallback that conflict responses carry.
        var res = ScReservation.From(row as JObject);
        if (status == 200 && res != null)
            return ScResult<ScReservation>.Success(res, status);
        var fail = ScResult<ScReservation>.Fail(ErrOf(j, status), status);
        // The failure keeps the server's row so the caller can refresh to its current state.
        return res != null ? Attach(fail, res) : fail;
    }

    /// <summary>Owner refuses an open or modification request with an optional
    /// reason (empty = no reason). Returns whether the refusal was recorded.</summary>
    public async Task<ScResult<bool>> RefuseRequestAsync(
        string projectId, string requestId, string? reason = null,
        CancellationToken ct = default)
    {
        var body = new JObject { ["action"] = "refuse", ["projectId"] = projectId, ["requestId"] = requestId };
        if (!string.IsNullOrWhiteSpace(reason)) body["reason"] = reason;
        var (status, j) = await CallAsync("sc-requests", body, ct).ConfigureAwait(false);
        // Only the status matters here; the response body is ignored on success.
        if (status == 200) return ScResult<bool>.Success(true, status);
        return ScResult<bool>.Fail(ErrOf(j, status), status);
    }

    /// <summary>Mark a request materialized once the element is placed locally.</summary>
    public async Task<ScResult<bool>> MaterializeRequestAsync(
        string projectId, string requestId, string reservationId,
        CancellationToken ct = default)
    {
        var (status, j) = await CallAsync("sc-requests", new JObject
        {
            ["action"] = "materialize", ["projectId"] = projectId,
            ["requestId"] = requestId, ["reservationId"] = reservationId,
        }, ct).ConfigureAwait(false);
        if (status == 200) return ScResult<bool>.Success(true, status);
        return ScResult<bool>.Fail(ErrOf(j, status), status);
    }

    // ======================================================= reservations

    /// <summary>Pull ALL reservation rows for a project (cursor loop, at most
    /// 50 pages of 200).</summary>
    public async Task<ScResult<List<ScReservation>>> ListAllReservationsAsync(
        string projectId, CancellationToken ct = default)
    {
        var all = new List<ScReservation>();
        string? cursor = null;
        // The cap is 50 pages of 200, at most 10,000 rows. Beyond that a partial list is returned
        // with a warning.
        for (int page = 0; page < 50; page++)
        {
            var body = new JObject { ["action"] = "list", ["projectId"] = projectId, ["pageSize"] = 200 };
            if (cursor != null) body["cursor"] = cursor;
            var (status, j) = await CallAsync("sc-reservations", body, ct).ConfigureAwait(false);
            // One failed page discards every row already collected.
            if (status != 200 || j == null)
                return ScResult<List<ScReservation>>.Fail(ErrOf(j, status), status);
            foreach (JToken t in j["reservations"] as JArray ?? new JArray())
                all.Add(ScReservation.From(t as JObject)!);
            cursor = (string?)j["nextCursor"];
            if (string.IsNullOrEmpty(cursor))
                return ScResult<List<ScReservation>>.Success(all, 200);
        }
        Serilog.Log.Warning("ListAllReservations: 50-page cap hit for {ProjectId} ({Count} rows)",
            projectId, all.Count);
        return ScResult<List<ScReservation>>.Success(all, 200);
    }

    /// <summary>Per-reservation detail — one round trip returns the row plus
    /// its events and the actor map.</summary>
    public async Task<ScResult<(ScReservation Reservation,
        List<ScEvent> Events, Dictionary<string, ScActor> Actors)>> GetReservationAsync(
        string projectId, string reservationId, CancellationToken ct = default)
    {
        var (status, j) = await CallAsync("sc-reservations", new JObject
        {
            ["action"] = "get", ["projectId"] = projectId, ["reservationId"] = reservationId,
        }, ct).ConfigureAwait(false);
        if (status != 200 || j == null)
            return ScResult<(ScReservation, List<ScEvent>, Dictionary<string, ScActor>)>
                .Fail(ErrOf(j, status), status);
        var events = new List<ScEvent>();
        foreach (JToken t in j["events"] as JArray ?? new JArray())
            events.Add(ScEvent.From(t as JObject)!);
        // Actor ids are matched case-insensitively, as in the event history.
        var actors = new Dictionary<string, ScActor>(StringComparer.OrdinalIgnoreCase);
        ScJson.ParseActorInfos(j["actors"], actors);
        return ScResult<(ScReservation, List<ScEvent>, Dictionary<string, ScActor>)>.Success((
            ScReservation.From(j["reservation"] as JObject)!,
            events, actors), status);
    }

    /// <summary>Create a reservation. Returns the created reservation; a
    /// failure still carries the row when one came back.</summary>
    public async Task<ScResult<ScReservation>> CreateReservationAsync(
        string projectId, JObject reservation, CancellationToken ct = default)
    {
        var (status, j) = await CallAsync("sc-reservations", new JObject
        {
            ["action"] = "create", ["projectId"] = projectId, ["reservation"] = reservation,
        }, ct).ConfigureAwait(false);
        var row = ScReservation.From(j?["reservation"] as JObject);
        if (status == 200 && row != null)
            return ScResult<ScReservation>.Success(row, status);
        var fail = ScResult<ScReservation>.Fail(ErrOf(j, status), status);
        return row != null ? Attach(fail, row) : fail;
    }

    /// <summary>OCC action on a reservation. Returns the authoritative
    /// reservation after the transition (or the current row on stale/conflict).</summary>
    public async Task<ScResult<ScReservation>> ActAsync(
        string projectId, string reservationId, long expectedVersion,
        JObject resAction, CancellationToken ct = default)
    {
        // expectedVersion is the reservation version the caller last saw. The server decides
        // whether it is stale, and then returns the current row, which is attached to the failure.
        var (status, j) = await CallAsync("sc-reservations", new JObject
        {
            ["action"] = "act", ["projectId"] = projectId, ["reservationId"] = reservationId,
            ["expectedVersion"] = expectedVersion, ["resAction"] = resAction,
        }, ct).ConfigureAwait(false);
        JToken? row = j?["reservation"] ?? j?["current"];
        var res = ScReservation.From(row as JObject);
        if (status == 200 && res != null)
            return ScResult<ScReservation>.Success(res, status);
        var fail = ScResult<ScReservation>.Fail(ErrOf(j, status), status);
        return res != null ? Attach(fail, res) : fail;
    }

    /// <summary>Acknowledge new reservation/request activity for this user.
    /// Returns the count the function reports (0 when absent).</summary>
    public async Task<ScResult<int>> AcknowledgeNewAsync(
        string projectId, CancellationToken ct = default)
    {
        var (status, j) = await CallAsync("sc-reservations", new JObject
        {
            ["action"] = "acknowledgeNew", ["projectId"] = projectId,
        }, ct).ConfigureAwait(false);
        // A missing count is reported as 0.
        if (status == 200 && j != null)
            return ScResult<int>.Success((int?)j["count"] ?? 0, status);
        return ScResult<int>.Fail(ErrOf(j, status), status);
    }

    /// <summary>Post the sync-summary event: the counters and, when given, the
    /// author's document id, document title and Revit version. Returns whether
    /// the event was recorded.</summary>
    public async Task<ScResult<bool>> LogSyncAsync(
        string projectId, JObject? counters,
        string? authorDocId, string? authorDocTitle, string? revitVersion,
        CancellationToken ct = default)
    {
        var body = new JObject { ["action"] = "logSync", ["projectId"] = projectId };
        if (counters != null) body["counters"] = counters;
        // Unlike the request fields, these use IsNullOrEmpty, so whitespace-only strings are still
        // sent.
        if (!string.IsNullOrEmpty(authorDocId)) body["authorDocId"] = authorDocId;
        if (!string.IsNullOrEmpty(authorDocTitle)) body["authorDocTitle"] = authorDocTitle;
        if (!string.IsNullOrEmpty(revitVersion)) body["revitVersion"] = revitVersion;
        var (status, j) = await CallAsync("sc-reservations", body, ct).ConfigureAwait(false);
        if (status == 200) return ScResult<bool>.Success(true, status);
        return ScResult<bool>.Fail(ErrOf(j, status), status);
    }

    /// <summary>Timeline marker for a document-owner change.</summary>
    public async Task<ScResult<bool>> LogDocumentOwnerAsync(
        string projectId, string source, string? authorDocTitle, string? previousOwner,
        CancellationToken ct = default)
    {
        var body = new JObject { ["action"] = "logDocumentOwner", ["projectId"] = projectId, ["source"] = source };
        // The document title and previous owner are sent only when non-empty; source is always
        // sent.
        if (!string.IsNullOrEmpty(authorDocTitle)) body["authorDocTitle"] = authorDocTitle;
        if (!string.IsNullOrEmpty(previousOwner)) body["previousOwner"] = previousOwner;
        var (status, j) = await CallAsync("sc-reservations", body, ct).ConfigureAwait(false);
        return status == 200
            ? ScResult<bool>.Success(true, status)
            : ScResult<bool>.Fail(ErrOf(j, status), status);
    }

    /// <summary>
    /// Presign an upload for a refusal-screenshot attachment.
    /// <paramref name="sizeBytes"/> is the exact file length. Returns the
    /// upload URL and the attachment key.
    /// </summary>
    public async Task<ScResult<(string UploadUrl, string Key)>> PresignRefusalUploadAsync(
        string projectId, string reservationId, string fileName, long sizeBytes,
        CancellationToken ct = default)
    {
        var (status, j) = await CallAsync("sc-reservations", new JObject
        {
            ["action"] = "presignRefusalUpload", ["projectId"] = projectId,
            ["reservationId"] = reservationId, ["fileName"] = fileName,
            ["sizeBytes"] = sizeBytes,
        }, ct).ConfigureAwait(false);
        // Both "uploadUrl" and "key" must be present; otherwise the call fails with the function's
        // error.
        if (status == 200 && j != null
            && j["uploadUrl"] != null && j["key"] != null)
            return ScResult<(string UploadUrl, string Key)>.Success(
                ((string)j["uploadUrl"]!, (string)j["key"]!), status);
        return ScResult<(string UploadUrl, string Key)>.Fail(
            ErrOf(j, status), status);
    }

    /// <summary>Resolve a GET URL for an attachment key.</summary>
    public async Task<ScResult<string>> PresignAttachmentDownloadAsync(string projectId, string key, CancellationToken ct = default)
    {
        var (status, j) = await CallAsync("sc-reservations", new JObject
        {
            ["action"] = "presignAttachmentDownload", ["projectId"] = projectId, ["key"] = key,
        }, ct).ConfigureAwait(false);
        // A 200 without a "url" field fails with the function's error or "http_200".
        if (status == 200 && j?["url"] != null) return ScResult<string>.Success((string)j["url"]!, status);
        return ScResult<string>.Fail(ErrOf(j, status), status);
    }

    /// <summary>List requests (bell inbox). status empty/null = all.</summary>
    public async Task<ScResult<List<ScRequest>>> ListRequestsAsync(
        string projectId, string? status = null, CancellationToken ct = default)
    {
        var body = new JObject { ["action"] = "list", ["projectId"] = projectId };
        // A null or empty status sends no filter, so every request is listed.
        if (!string.IsNullOrEmpty(status)) body["status"] = status;
        var (s, j) = await CallAsync("sc-requests", body, ct).ConfigureAwait(false);
        if (s != 200 || j == null)
            return ScResult<List<ScRequest>>.Fail(ErrOf(j, s), s);
        var list = new List<ScRequest>();
        foreach (JToken t in j["requests"] as JArray ?? new JArray())
            list.Add(ScRequest.From(t as JObject)!);
        return ScResult<List<ScRequest>>.Success(list, s);
    }

    // ---- helpers ----

    /// <summary>Carry the authoritative row on a failed ScResult.</summary>
    private static ScResult<ScReservation> Attach(ScResult<ScReservation> fail, ScReservation row)
        => ScResult<ScReservation>.FailWith(fail.Error, fail.Status, row);

    // ======================================================= site checks

    /// <summary>
    /// Every SiteCheck of a project, with the actor names and whether the
    /// list was truncated (parsed by <see cref="ScJson"/>).
    /// </summary>
    public async Task<ScResult<(List<ScSiteCheck> Checks, Dictionary<string, string> Actors, bool Truncated)>>
        ListSiteChecksAsync(string projectId, CancellationToken ct = default)
    {
        (int status, JObject? j) = await CallAsync("sc-sitechecks",
            new JObject { ["action"] = "list", ["projectId"] = projectId }, ct).ConfigureAwait(false);
        if (status != 200 || j == null)
            return ScResult<(List<ScSiteCheck>, Dictionary<string, string>, bool)>
                .Fail(ErrOf(j, status), status);
        ScSiteCheckList list = ScJson.ParseSiteCheckList(j);
        return ScResult<(List<ScSiteCheck>, Dictionary<string, string>, bool)>.Success(
            (list.Checks, list.Actors, list.Truncated), status);
    }

    /// <summary>
    /// Presigned GET URLs for the given photo keys, requested in sequential
    /// batches of 60 keys.
    ///
    /// Lenient by design: a batch that fails wholesale (HTTP/transport) is
    /// logged and all its keys count as refused. Keys the function refuses,
    /// and keys it returns no URL for, count as refused too.
    /// </summary>
    public async Task<ScResult<(Dictionary<string, string> Urls, List<string> Refused)>>
        GetSitePhotoUrlsAsync(string projectId, IReadOnlyList<string> keys, CancellationToken ct = default)
    {
        var urls = new Dictionary<string, string>(StringComparer.Ordinal);
        var refused = new List<string>();
        // Batches are sequential. For example, 130 keys make three calls of 60, 60 and 10.
        foreach (List<string> batch in SiteCheckLogic.Batches(keys, 60))
        {
            (int status, JObject? j) = await CallAsync("sc-sitechecks", new JObject
            {
                ["action"] = "photoUrls", ["projectId"] = projectId,
                ["keys"] = JArray.FromObject(batch),
            }, ct).ConfigureAwait(false);
            if (status != 200 || j == null)
            {
                Serilog.Log.Warning(
                    "GetSitePhotoUrlsAsync: batch of {Count} failed ({Error})",
                    batch.Count, ErrOf(j, status));
                // A failed batch refuses all of its keys and the loop moves on to the next batch.
                refused.AddRange(batch);
                continue;
            }
            ScPhotoUrls parsed = ScJson.ParsePhotoUrls(j);
            foreach (KeyValuePair<string, string> kv in parsed.Urls)
                urls[kv.Key] = kv.Value;
            refused.AddRange(parsed.Refused);
            // Keys that got neither a URL nor a refusal are counted as refused, and the Contains
            // check avoids listing a key twice.
            foreach (string k in batch)
                if (!urls.ContainsKey(k) && !refused.Contains(k))
                    refused.Add(k);
        }
        // The result is always a success with status 200, even if every batch failed. Callers must
        // inspect Refused.
        return ScResult<(Dictionary<string, string> Urls, List<string> Refused)>.Success(
            (urls, refused), 200);
    }
}
