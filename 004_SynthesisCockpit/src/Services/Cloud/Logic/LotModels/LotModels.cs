using System.Linq;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>One version of a model: metadata only, never the .rvt bytes.</summary>
public sealed class LotModelVersion
{
    /// <summary>The version id (a <c>uuid</c>).</summary>
    public string Id { get; set; }
    /// <summary>The version number.</summary>
    public int VersionNo { get; set; }
    /// <summary>The design index ("indice") the engineer recorded.</summary>
    public string Indice { get; set; }
    /// <summary>The engineer's note for this version.</summary>
    public string Note { get; set; }
    /// <summary>The source file name.</summary>
    public string SourceName { get; set; }
    /// <summary>The artifact size, in bytes.</summary>
    public long SizeBytes { get; set; }
    /// <summary>The uploader's user id.</summary>
    public string UploadedBy { get; set; }
    /// <summary>When this version was uploaded, UTC.</summary>
    public DateTime? UploadedAtUtc { get; set; }
    /// <summary>True once the file was deleted but the row kept.</summary>
    public bool FileDeleted { get; set; }
}

/// <summary>A model and the ordered list of its versions (head first).</summary>
public sealed class LotModel
{
    /// <summary>The model id (a <c>uuid</c>).</summary>
    public string Id { get; set; }
    /// <summary>The lot this model belongs to.</summary>
    public string LotCode { get; set; }
    /// <summary>The model name (its .rvt file name).</summary>
    public string Name { get; set; }
    /// <summary>The model's versions, head first (highest <c>VersionNo</c>).</summary>
    public IReadOnlyList<LotModelVersion> Versions { get; set; } = new List<LotModelVersion>();
    /// <summary>When the model was retired (UTC), or null.</summary>
    public DateTime? RetiredAtUtc { get; set; }
    /// <summary>True when the model has been retired.</summary>
    public bool IsRetired => RetiredAtUtc != null;
    /// <summary>The head version, or null when none.</summary>
    public LotModelVersion Current => Versions.FirstOrDefault();
}

/// <summary>"What changed since a given version" — a count of reservations per model version.</summary>
public sealed class LotModelChange
{
    /// <summary>The lot the counted reservations belong to.</summary>
    public string LotCode { get; set; }
    /// <summary>The model the count is measured against.</summary>
    public string ModelId { get; set; }
    /// <summary>The version's id.</summary>
    public string VersionId { get; set; }
    /// <summary>The version's number.</summary>
    public int? VersionNo { get; set; }
    /// <summary>The cut-off moment, UTC.</summary>
    public DateTime? SinceUtc { get; set; }
    /// <summary>How many reservations changed after the cut-off.</summary>
    public int ChangedReservations { get; set; }
}

/// <summary>The full list-models snapshot: models, changes, actor labels, default lot, quota.</summary>
public sealed class LotModelsSnapshot
{
    /// <summary>The project's models, in server order.</summary>
    public IReadOnlyList<LotModel> Models { get; set; } = new List<LotModel>();
    /// <summary>Changed-reservation counts per model version.</summary>
    public IReadOnlyList<LotModelChange> Changes { get; set; } = new List<LotModelChange>();
    /// <summary>Human labels by user id (never the identity itself).</summary>
    public IReadOnlyDictionary<string, string> ActorNames { get; set; } = new Dictionary<string, string>();
    /// <summary>The default lot code, or null.</summary>
    public string DefaultLot { get; set; }

    /// <summary>Bytes used in the project.</summary>
    public long UsedBytes { get; set; }
    /// <summary>Project quota in bytes.</summary>
    public long QuotaBytes { get; set; }

    /// <summary>Changed-element count associated with this exact version, or null when not computed.</summary>
    public int? ChangedSince(string modelId, int versionNo)
    {
        // A null id returns null ("not computed") instead of matching change rows whose ModelId is
        // also null.
        if (modelId == null) return null;
        foreach (var c in Changes)
        {
            // The first matching row wins, so duplicate rows for the same model and version are
            // ignored after the first.
            if (c.ModelId == modelId && c.VersionNo == versionNo) return c.ChangedReservations;
        }
        return null;
    }

    /// <summary>The actor label for this user id, or empty when unknown (never the identity).</summary>
    public string ActorName(string userId) =>
        userId != null && ActorNames.TryGetValue(userId, out var n) ? n : "";
}

/// <summary>Parses the raw list-models object into typed <see cref="LotModelsSnapshot"/>.</summary>
public static class LotModelsCodec
{
    /// <summary>Parses the list-models response body.</summary>
    /// <exception cref="FormatException">'models' missing or not an array.</exception>
    public static LotModelsSnapshot Parse(Newtonsoft.Json.Linq.JObject body)
    {
        // Only a missing models array is fatal; every other field defaults, so partial responses
        // still parse.
        if (body?["models"] is not Newtonsoft.Json.Linq.JArray modelsArr)
            throw new FormatException("listModels: 'models' is missing or not an array.");

        var snap = new LotModelsSnapshot();
        var models = new List<LotModel>();
        foreach (var e in modelsArr)
        {
            // Non-object entries are skipped silently instead of failing the whole snapshot.
            if (e is not Newtonsoft.Json.Linq.JObject mo) continue;
            var versions = new List<LotModelVersion>();
            if (mo["versions"] is Newtonsoft.Json.Linq.JArray vs)
            {
                foreach (var ve in vs)
                {
                    if (ve is not Newtonsoft.Json.Linq.JObject vo) continue;
                    versions.Add(new LotModelVersion
                    {
                        Id = Str(vo["id"]),
                        VersionNo = Int(vo["versionNo"]) ?? 0,
                        Indice = Str(vo["indice"]),
                        Note = Str(vo["note"]),
                        SourceName = Str(vo["sourceName"]),
                        SizeBytes = Long(vo["sizeBytes"]),
                        UploadedBy = Str(vo["uploadedBy"]),
                        UploadedAtUtc = Date(vo["uploadedAt"]),
                        FileDeleted = Bool(vo["fileDeleted"])
                    });
                }
            }
            models.Add(new LotModel
            {
                Id = Str(mo["id"]),
                LotCode = Str(mo["lotCode"]),
                Name = Str(mo["name"]),
                RetiredAtUtc = Date(mo["retiredAt"]),
                Versions = versions.OrderByDescending(x => x.VersionNo).ToList()
            });
        }
        snap.Models = models;

        var changes = new List<LotModelChange>();
        // A missing changes array leaves the list empty, so ChangedSince returns null everywhere.
        if (body["changes"] is Newtonsoft.Json.Linq.JArray cs)
            foreach (var e in cs)
            {
                if (e is not Newtonsoft.Json.Linq.JObject co) continue;
                changes.Add(new LotModelChange
                {
                    LotCode = Str(co["lotCode"]),
                    ModelId = Str(co["modelId"]),
                    VersionId = Str(co["versionId"]),
                    VersionNo = Int(co["versionNo"]),
                    SinceUtc = Date(co["since"]),
                    ChangedReservations = Int(co["changedReservations"]) ?? 0
                });
            }
        snap.Changes = changes;

        // Actor lookups ignore case, so user ids match whatever case the server used.
        var actors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ScJson.ParseActors(body["actors"], actors);
        snap.ActorNames = actors;

        snap.DefaultLot = Str(body["defaultLot"]);
        snap.UsedBytes = Long(body["usedBytes"]);
        snap.QuotaBytes = Long(body["quotaBytes"]);
        return snap;
    }

    #region safe coercion helpers

    /// <summary>
    /// A non-string token gives null instead of its text, so a numeric id never becomes a string.
    /// </summary>
    private static string Str(Newtonsoft.Json.Linq.JToken t) =>
        t == null || t.Type != Newtonsoft.Json.Linq.JTokenType.String ? null : (string)t;
    private static bool Bool(Newtonsoft.Json.Linq.JToken t) =>
        t != null && t.Type is Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)t;
    private static int? Int(Newtonsoft.Json.Linq.JToken t) =>
        t != null && t.Type is Newtonsoft.Json.Linq.JTokenType.Integer or Newtonsoft.Json.Linq.JTokenType.Float ? (int)(long)t : null;
    private static long Long(Newtonsoft.Json.Linq.JToken t) =>
        t != null && t.Type is Newtonsoft.Json.Linq.JTokenType.Integer or Newtonsoft.Json.Linq.JTokenType.Float ? (long)t : 0L;
    private static DateTime? Date(Newtonsoft.Json.Linq.JToken t)
    {
        if (t == null) return null;
        // A Date token, already converted by Json.NET, is turned to UTC; a local-kind value is
        // shifted by the machine offset.
        if (t.Type == Newtonsoft.Json.Linq.JTokenType.Date) return ((DateTime)t).ToUniversalTime();
        return t.Type == Newtonsoft.Json.Linq.JTokenType.String &&
               DateTime.TryParse((string)t, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : null;
    }

    #endregion
}
