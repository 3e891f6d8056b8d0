using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Production.Models;
using Production.Services.Data.CheckInAttachments;
using Production.Services.Data.CheckInSchema;
using Serilog;

namespace Production.Services.Data.Supabase;

/// <summary>
/// Check-ins against Supabase. Schema and insert go through two RPCs:
/// <c>sqm_checkin_get_schema</c> hands back the check-in form for a target,
/// <c>sqm_checkin_submit</c> inserts the accepted check-in.
///
/// Accepted check-ins are append-only, so there is no queue here — a second
/// submit with the same client id returns the stored accepted check-in. Images
/// are uploaded to Storage before the row; the check-in carries the storage keys,
/// never the local keys.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description>
///     Only an offline answer falls back to the cached schema. An invalid schema
///     (no schema object, unparsable schema) does NOT fall back to cache, because
///     a stale-but-valid copy could otherwise pass for the answer.
///   </description></item>
///   <item><description>An explicit JSON null arrives as a null <c>JToken</c> or a
///     JSON NULL token, and <c>JToken.Type</c> / <c>Value&lt;string&gt;()</c> then
///     throw — so every nullable read guards for both.</description></item>
///   <item><description>A timestamp can come back as a <c>JValue</c> already
///     parsed to <see cref="DateTimeOffset"/>, not as a string.</description></item>
/// </list>
/// </remarks>
internal sealed class SupabaseCheckInSource : ICheckInSource
{
    /// <summary>The schema read. <c>p_target</c> is a uuid.</summary>
    internal const string SchemaRpc = "sqm_checkin_get_schema";

    /// <summary>The accepted-check-in write. <c>p_payload</c> is a jsonb.</summary>
    internal const string SubmitRpc = "sqm_checkin_submit";

    private readonly SqmRestClient _rest;
    private readonly CheckInSchemaCache _cache;
    private readonly CheckInImageUploader _images;
    private readonly ICheckInBlobStore _blobs;
    private readonly ISupabaseAuthService _auth;
    private readonly IClock _clock;

    public SupabaseCheckInSource(SqmRestClient rest, CheckInSchemaCache cache,
        CheckInImageUploader images, ICheckInBlobStore blobs,
        ISupabaseAuthService auth, IClock clock)
    {
        _rest = rest ?? throw new ArgumentNullException(nameof(rest));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _images = images ?? throw new ArgumentNullException(nameof(images));
        _blobs = blobs ?? throw new ArgumentNullException(nameof(blobs));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    // ------------------------------------------------------------------ schema

    public async Task<DataResult<FormSchema>> GetSchemaAsync(Guid targetId, CancellationToken ct)
    {
        var response = await _rest.RpcAsync(SchemaRpc,
            new Newtonsoft.Json.Linq.JObject { ["p_target"] = targetId.ToString("D") }, ct).ConfigureAwait(false);

        if (response.Offline)
            return FromCache(targetId);

        // Denials and errors come back as verdicts; only an ok answer carries a schema.
        var verdict = SqmVerdicts.ToResult<Newtonsoft.Json.Linq.JToken>(response, static body => body);
        // A non-Ok verdict (denial, error) is returned as is and does not touch the cache, so a
        // refused read never replaces or removes a cached copy.
        if (verdict is not DataResult<Newtonsoft.Json.Linq.JToken>.Ok ok)
            return CheckInImageUploader.Retype<Newtonsoft.Json.Linq.JToken, FormSchema>(verdict);

        if ((ok.Value as Newtonsoft.Json.Linq.JObject)?["schema"] is not Newtonsoft.Json.Linq.JObject schemaToken)
            return new DataResult<FormSchema>.Failed("bad_schema_shape", "the answer carries no schema object");

        var schemaJson = schemaToken.ToString(Newtonsoft.Json.Formatting.None);
        FormSchema schema;
        try
        {
            schema = FormSchemaParser.Parse(schemaJson);
        }
        catch (FormSchemaException ex)
        {
            Log.Warning(ex, "Check-in schema for {Target} does not parse", targetId);
            return new DataResult<FormSchema>.Failed("bad_schema_shape", ex.Message);
        }

        // The cache is written only after the schema parsed, and with the compact server JSON
        // rather than the parsed object, so FromCache re-parses exactly what was validated.
        _cache.Write(targetId, schemaJson, _clock.Now);
        return new DataResult<FormSchema>.Ok(schema);
    }

    private DataResult<FormSchema> FromCache(Guid targetId)
    {
        // No cached copy means plain Offline, the same answer a dropped unparsable copy gives, so
        // the caller cannot tell the two apart.
        if (!_cache.TryRead(targetId, out var json, out var storedAtUtc))
            return new DataResult<FormSchema>.Offline();
        try
        {
            // Cached carries the store time so the caller can show how old the offline form is.
            return new DataResult<FormSchema>.Cached(FormSchemaParser.Parse(json), storedAtUtc);
        }
        catch (FormSchemaException ex)
        {
            // A cached copy that is not a valid schema must not be shown and must
            // not block later on; drop it and behave as if there were none (offline).
            Log.Warning(ex, "Cached check-in schema for {Target} does not parse; dropped", targetId);
            _cache.Remove(targetId);
            return new DataResult<FormSchema>.Offline();
        }
    }

    // --------------------------------------------------------------- today ROI

    /// <inheritdoc/>
    /// <remarks>
    /// SELECT on <c>sqm_checkin</c> for the signed-in author and the given work date. Returns null
    /// whenever the totals cannot be established right now — the caller hides the block rather than
    /// guessing it.
    /// </remarks>
    public async Task<TodayTotals> GetTodayTotalsAsync(Guid memberId, DateTime workDate, CancellationToken ct)
    {
        // Without an authenticated uuid there is no answer: a block counted from another author's
        // rows must never be shown. The filter is built from the parsed uuid, never the raw id.
        if (!Guid.TryParse(_auth.CurrentUser?.Id, out var authorId))
            return null;

        // A dedicated select rather than the full row, so the payload stays small and the hours
        // column can be summed client-side.
        var filter = "author_id=eq." + authorId.ToString("D") +
                     "&work_date=eq." + JsonHygiene.DateOnly(workDate) +
                     "&select=hours";
        // A 2xx with an empty array is a real answer and yields Count 0, Hours 0, unlike the null
        // returned for offline or denial.
        var response = await _rest.SelectAsync("sqm_checkin", filter, exactCount: false, ct).ConfigureAwait(false);
        if (response.Offline || response.Status < 200 || response.Status >= 300)
            return null;            // couldn't reach, or a denial: hide the block
        if (response.Body is not Newtonsoft.Json.Linq.JArray array)
            return null;

        var count = 0;
        double hours = 0;
        foreach (var row in array.OfType<Newtonsoft.Json.Linq.JObject>())
        {
            // Every row object counts, even one with a null or non-numeric hours; such a row adds
            // to Count but not to Hours, e.g. rows 2, null, 1.5 give Count 3 and Hours 3.5.
            count++;
            var value = row["hours"];
            if (value != null && (value.Type == Newtonsoft.Json.Linq.JTokenType.Float ||
                                  value.Type == Newtonsoft.Json.Linq.JTokenType.Integer))
                hours += value.Value<double>();
        }
        return new TodayTotals { Count = count, Hours = hours };
    }

    // ------------------------------------------------------------------ submit

    public async Task<DataResult<CheckIn>> SubmitAsync(CheckInDraft draft, CancellationToken ct)
    {
        if (draft == null)
            return new DataResult<CheckIn>.Failed("bad_request", "null draft");
        if (draft.ClientId == Guid.Empty)
            return new DataResult<CheckIn>.Failed("bad_request", "clientId");

        // Images first. The check-in row is only sent once every image is in Storage, because the row
        // carries keys, not bytes: a check-in referencing a key whose object never arrived is exactly the
        // state this avoids. Keys already uploaded in this submit are reused, so the same local image is
        // never uploaded twice.
        var remoteByLocal = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only string lists are scanned for local keys; a lone string value never counts as an
        // image reference, so a single-key text field is left for the leak guard to catch.
        foreach (var (_, raw) in draft.Values ?? new Dictionary<string, object>())
            foreach (var local in StringsOf(raw))
            {
                // The duplicate check is per submit: the same local key listed under two fields is
                // uploaded once and both fields get the same storage key.
                if (!CheckInBlobKeys.IsWellFormed(local) || remoteByLocal.ContainsKey(local))
                    continue;
                var uploaded = await _images.UploadAsync(draft.ProjectId, draft.ClientId, local, ct).ConfigureAwait(false);
                if (uploaded is DataResult<string>.Failed imageFailure)
                {
                    // The caller sees the image error plus the local key.
                    Log.Warning("Check-in image refused: {Code} {Detail} ({Local})",
                        imageFailure.Code, imageFailure.Detail, local);
                    // The detail handed back is the local key, not the uploader's detail, so the
                    // caller can point at the image that failed; nothing has been written yet, and
                    // any images already uploaded stay in Storage.
                    return new DataResult<CheckIn>.Failed(imageFailure.Code, local);
                }
                // Any non-Ok, non-Failed verdict (for example offline) is passed through unchanged
                // under the check-in type, so the caller sees the same outcome the uploader saw.
                if (uploaded is not DataResult<string>.Ok okUpload)
                    return CheckInImageUploader.Retype<string, CheckIn>(uploaded);
                remoteByLocal[local] = okUpload.Value;
            }

        var payload = BuildPayload(draft, remoteByLocal);
        // The last line of defence: if a local key somehow survived the mapping
        // above, the write does not leave the plugin.
        if (ContainsLocalKey(payload))
        {
            Log.Error("Check-in submit blocked: a local image key reached the payload");
            // The detail is left empty so the blocked key is not echoed back to the caller.
            return new DataResult<CheckIn>.Failed("local_key_leak", string.Empty);
        }

        var response = await _rest.RpcAsync(SubmitRpc,
            new Newtonsoft.Json.Linq.JObject { ["p_payload"] = payload }, ct).ConfigureAwait(false);
        var verdict = SqmVerdicts.ToResult<Newtonsoft.Json.Linq.JToken>(response, static body => body);

        if (verdict is not DataResult<Newtonsoft.Json.Linq.JToken>.Ok ok)
            return CheckInImageUploader.Retype<Newtonsoft.Json.Linq.JToken, CheckIn>(verdict);

        // Accepted. The uploader forgets this draft and the local image bytes are deleted.
        _images.Forget(draft.ClientId);
        await DeleteLocalImagesAsync(draft).ConfigureAwait(false);

        // {"checkin": {...}} or, on an idempotent repeat, the existing one with "idempotent":true.
        var body = ok.Value as Newtonsoft.Json.Linq.JObject;
        var idempotentToken = body?["idempotent"];
        // Only a real JSON true counts; a missing flag, a null or a string "true" all read as a
        // first-time accept.
        var idempotent = idempotentToken != null && idempotentToken.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)idempotentToken;

        var mapped = TryMapCheckIn(body?["checkin"] as Newtonsoft.Json.Linq.JObject, idempotent);
        // A malformed or missing check-in object in an accepted answer does not turn into a
        // failure: the write is already stored, so the result is rebuilt from the draft.
        return new DataResult<CheckIn>.Ok(mapped ?? FromDraft(draft, idempotent));
    }

    /// <summary>Best effort: a failure to delete the local images is only logged.</summary>
    private async Task DeleteLocalImagesAsync(CheckInDraft draft)
    {
        // CancellationToken.None because the check-in is already accepted; a cancel at this point
        // must not leave orphaned local bytes behind just because the caller gave up.
        try { await _blobs.DeleteDraftAsync(draft.OrgId, draft.ClientId, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { Log.Warning(ex, "Accepted check-in {ClientId}: its local images could not be deleted", draft.ClientId); }
    }

    // ------------------------------------------------------------------ build

    private static Newtonsoft.Json.Linq.JObject BuildPayload(CheckInDraft draft, IReadOnlyDictionary<string, string> remoteByLocal)
    {
        var system = new Newtonsoft.Json.Linq.JObject();
        var sv = draft.System ?? new CheckInSystemValues();
        // Only the mapped system slots travel in system, nulls are dropped. Hours must be a finite,
        // sane number, so anything else is left out here.
        if (sv.WorkDate != null)
            system["work_date"] = JsonHygiene.DateOnly(sv.WorkDate.Value);
        // The 1e9 bound keeps the cast to decimal in range; a NaN, an infinity or 2e9 hours leaves
        // hours out of system rather than throwing.
        if (sv.Hours != null && double.IsFinite(sv.Hours.Value) && Math.Abs(sv.Hours.Value) < 1e9)
            system["hours"] = JsonHygiene.Hours((decimal)sv.Hours.Value);
        if (!string.IsNullOrEmpty(sv.WorkKindCode))
            system["work_kind"] = sv.WorkKindCode;
        if (sv.Progress != null)
            system["progress"] = sv.Progress.Value;
        if (!string.IsNullOrEmpty(sv.Status))
            system["status"] = sv.Status;

        var values = new Newtonsoft.Json.Linq.JObject();
        foreach (var (key, raw) in draft.Values ?? new Dictionary<string, object>())
        {
            // An empty key or null value is dropped, so a cleared field is absent from values
            // rather than sent as JSON null.
            if (string.IsNullOrEmpty(key) || raw == null)
                continue;
            // A name that could shadow a system slot is dropped.
            if (SystemFieldKeys.IsReserved(key))
                continue;
            // Local picture keys are replaced by the storage keys of already-uploaded
            // images before the write.
            values[key] = ValueToken(raw, remoteByLocal);
        }

        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["projectId"] = draft.ProjectId.ToString("D"),
            ["schemaId"] = draft.SchemaId.ToString("D"),
            ["schemaVersion"] = draft.SchemaVersion,
            ["clientId"] = draft.ClientId.ToString("D"),
            ["source"] = "plugin"
        };
        if (!string.IsNullOrWhiteSpace(draft.RevitModel))
            payload["revitModel"] = draft.RevitModel;
        if (!string.IsNullOrWhiteSpace(draft.RevitVersion))
            payload["revitVersion"] = draft.RevitVersion;
        // System and values are always present, as empty objects when nothing survived the
        // filters.
        payload["system"] = system;
        payload["values"] = values;
        return payload;
    }

    /// <summary>
    /// Picture keys → storage keys, picklists → string arrays. Anything else keeps its JSON shape:
    /// text stays text, a range stays an object.
    /// </summary>
    private static Newtonsoft.Json.Linq.JToken ValueToken(object value, IReadOnlyDictionary<string, string> remoteByLocal)
    {
        if (value is string text)
            return new Newtonsoft.Json.Linq.JValue(text);
        // Checked after string because string itself is IEnumerable of char, not of string; a
        // string list covers picklists and picture keys alike, and an unmapped item is sent as is
        // for the leak guard to judge.
        if (value is IEnumerable<string> list)
        {
            var array = new Newtonsoft.Json.Linq.JArray();
            foreach (var item in list)
            {
                if (item == null)
                    continue;
                array.Add(remoteByLocal.TryGetValue(item, out var remote) ? remote : item);
            }
            return array;
        }
        // Any other value, such as a number or a range object, is serialised with Newtonsoft's
        // default rules.
        return Newtonsoft.Json.Linq.JToken.FromObject(value);
    }

    private static IEnumerable<string> StringsOf(object value)
    {
        // A string is excluded first so a single text value is never scanned as an image list.
        if (value == null || value is string)
            return Enumerable.Empty<string>();
        if (value is IEnumerable<string> list)
            return list.Where(static x => x != null);
        return Enumerable.Empty<string>();
    }

    /// <summary>Recursive leak guard: does any string in the payload still look like a local key.</summary>
    private static bool ContainsLocalKey(Newtonsoft.Json.Linq.JToken token)
    {
        switch (token)
        {
            case Newtonsoft.Json.Linq.JObject obj:
                return obj.Properties().Any(static p => ContainsLocalKey(p.Value));
            case Newtonsoft.Json.Linq.JArray array:
                return array.Any(ContainsLocalKey);
            case Newtonsoft.Json.Linq.JValue { Type: Newtonsoft.Json.Linq.JTokenType.String } value:
                // Only string leaves are tested; numbers, booleans and nulls can never be a local
                // key, so they fall to the default branch and pass.
                var text = (string)value.Value;
                // A key with a planted NUL must not slip through by being truncated to its
                // well-formed prefix.
                return CheckInBlobKeys.IsWellFormed(text)
                    || (text != null && text.IndexOf('\0') >= 0 && CheckInBlobKeys.IsWellFormed(text.Replace("\0", string.Empty, StringComparison.Ordinal)));
            default:
                return false;
        }
    }

    /// <summary>Returns null when the row is unusable; the caller then falls back to building from the draft.</summary>
    private static CheckIn TryMapCheckIn(Newtonsoft.Json.Linq.JObject row, bool idempotent)
    {
        if (row == null)
            return null;
        try
        {
            // All five ids must be string uuids; one missing or malformed id makes the whole row
            // unusable and the caller rebuilds from the draft.
            if (!TryGuid(row["id"], out var id) || !TryGuid(row["orgId"], out var orgId) ||
                !TryGuid(row["projectId"], out var projectId) || !TryGuid(row["authorId"], out var authorId) ||
                !TryGuid(row["schemaId"], out var schemaId))
                return null;

            var versionToken = row["schemaVersion"];
            // A schemaVersion sent as a float or a string is rejected rather than rounded.
            if (versionToken == null || versionToken.Type != Newtonsoft.Json.Linq.JTokenType.Integer)
                return null;

            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            if (row["values"] is Newtonsoft.Json.Linq.JObject valuesObject)
                foreach (var property in valuesObject.Properties())
                    values[property.Name] = Plain(property.Value);
            // Image entries are merged into the same values map, overriding a value of the same name.
            if (row["images"] is Newtonsoft.Json.Linq.JObject imagesObject)
                foreach (var property in imagesObject.Properties())
                    values[property.Name] = Plain(property.Value);

            return new CheckIn
            {
                Id = id,
                OrgId = orgId,
                ProjectId = projectId,
                MemberId = authorId,
                SchemaId = schemaId,
                SchemaVersion = (int)versionToken,
                System = new CheckInSystemValues
                {
                    WorkDate = Day(row["workDate"]),
                    Hours = Number(row["hours"]),
                    WorkKindCode = Text(row["workKind"]),
                    Progress = Number(row["progress"]) is { } p ? (int)Math.Round(p) : (int?)null,
                    Status = Text(row["status"])
                },
                Values = values,
                CreatedAt = Instant(row["createdAt"]) ?? DateTimeOffset.MinValue,
                Idempotent = idempotent
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Accepted check-in could not be read back; rebuilt from the draft");
            return null;
        }
    }

    private CheckIn FromDraft(CheckInDraft draft, bool idempotent) => new()
    {
        Id = draft.ClientId,
        OrgId = draft.OrgId,
        ProjectId = draft.ProjectId,
        MemberId = draft.MemberId,
        SchemaId = draft.SchemaId,
        SchemaVersion = draft.SchemaVersion,
        System = draft.System ?? new CheckInSystemValues(),
        Values = draft.Values ?? new Dictionary<string, object>(),
        CreatedAt = _clock.Now,
        Idempotent = idempotent
    };

    // ------------------------------------------------------- JSON accessors
    // A present "key": null arrives as a null JToken or as a JSON NULL token. Newtonsoft throws on both:
    // JToken.Type on a null token, and Value<string>/Value<double> on a NULL token. So every nullable read
    // below guards for null and checks the token type, and Hours/Progress also tolerate a non-numeric value
    // instead of failing the whole parse.

    private static bool TryGuid(Newtonsoft.Json.Linq.JToken token, out Guid value)
    {
        value = Guid.Empty;
        return token != null && token.Type == Newtonsoft.Json.Linq.JTokenType.String && Guid.TryParse((string)token, out value);
    }

    private static string Text(Newtonsoft.Json.Linq.JToken token)
        => token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.String ? null : (string)token;

    private static double? Number(Newtonsoft.Json.Linq.JToken token)
        => token == null || (token.Type != Newtonsoft.Json.Linq.JTokenType.Integer && token.Type != Newtonsoft.Json.Linq.JTokenType.Float)
            ? null : token.Value<double>();

    private static DateTime? Day(Newtonsoft.Json.Linq.JToken token)
    {
        if (token == null)
            return null;
        if (token.Type == Newtonsoft.Json.Linq.JTokenType.Date)
            return ((Newtonsoft.Json.Linq.JValue)token).Value switch
            {
                DateTimeOffset offset => offset.Date,   // never the UTC date: a DATE has no time zone
                DateTime date => date.Date,
                _ => null
            };
        return token.Type == Newtonsoft.Json.Linq.JTokenType.String
               && DateTime.TryParseExact((string)token, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day : null;
    }

    private static DateTimeOffset? Instant(Newtonsoft.Json.Linq.JToken token)
    {
        if (token == null)
            return null;
        // A timestamptz can arrive as a DateTime, a DateTimeOffset or a string;
        // try all three rather than accept only strings.
        if (token.Type == Newtonsoft.Json.Linq.JTokenType.Date)
            return ((Newtonsoft.Json.Linq.JValue)token).Value switch
            {
                DateTimeOffset offset => offset,
                DateTime date => new DateTimeOffset(date),
                _ => null
            };
        return token.Type == Newtonsoft.Json.Linq.JTokenType.String
               && DateTimeOffset.TryParse((string)token, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant)
            ? instant : null;
    }

    /// <summary>
    /// Response value as a plain .NET value; arrays of strings become the picklist shape the drafts
    /// expect, other arrays and objects come back as compact JSON text. JSON null comes back as null.
    /// </summary>
    private static object Plain(Newtonsoft.Json.Linq.JToken token)
    {
        // Callers pass only property values, which are never a null reference, so reading Type
        // here does not throw; a JSON null arrives as a Null token and maps to null.
        switch (token.Type)
        {
            case Newtonsoft.Json.Linq.JTokenType.Array:
                var items = token.Children().ToList();
                // An empty array passes All and becomes an empty string array; a mixed array falls
                // back to compact JSON text.
                return items.All(static t => t.Type == Newtonsoft.Json.Linq.JTokenType.String)
                    ? items.Select(static t => (string)t).ToArray()
                    : token.ToString(Newtonsoft.Json.Formatting.None) as object;
            case Newtonsoft.Json.Linq.JTokenType.Object:
                return token.ToString(Newtonsoft.Json.Formatting.None);
            case Newtonsoft.Json.Linq.JTokenType.Null:
            case Newtonsoft.Json.Linq.JTokenType.Undefined:
                return null;
            default:
                return ((Newtonsoft.Json.Linq.JValue)token).Value;
        }
    }
}
