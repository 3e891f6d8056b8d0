/*
 * Stores and fetches viewpoint image bytes in Cloudflare R2 through two Supabase Edge Functions,
 * so the client holds only the user's session token and never any bucket credentials. Writing is a
 * fixed sequence: RequestTargetAsync or RequestReplacementAsync reserves a key and a signed upload
 * address, PutAsync sends the PNG there, and ConfirmAsync reports the deposit to the upload
 * function. ReadAsync checks a per-user disk cache first and otherwise asks the download function
 * for a signed GET address, caching what it downloads; ExistsAsync and ReadAttachmentAsync reuse
 * that same signing step. Every Edge Function call goes through PostAsync, which returns the HTTP
 * status with the parsed JSON, and WriteFailureCode turns that pair into the failure codes callers
 * receive.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Production.Services.Data;
using Production.Services.Data.Viewpoints;
using Serilog;

namespace Production.Services.Cloud;

/// <summary>
/// Stockage des octets d'un point de vue dans Cloudflare R2
/// (<see cref="IViewpointBlobStore"/>).
///
/// Le poste ne détient aucun secret du seau : `sqm-attachment-upload` et
/// `sqm-attachment-download` signent des adresses à courte durée, appelées avec le jeton
/// de session de l'utilisateur.
///
/// Le cache local : <c>%AppData%\Lordador\Production\viewpoints-cloud\{userId}\{clé}</c>.
/// Des octets hors portée ne sont pas une erreur — <see cref="ReadAsync"/> renvoie null.
/// </summary>
public sealed class R2ViewpointBlobStore : IViewpointBlobStore, IBcfAttachmentReader
{
    /// <summary>
    /// A single static client serves every instance, for Edge Function posts and for transfers to
    /// signed addresses alike; the two-minute timeout covers each request, including PNG uploads
    /// and downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>Edge Function de dépôt (presign, replace, confirm).</summary>
    private const string UploadFunction = "sqm-attachment-upload";

    /// <summary>Edge Function qui signe un objet pour la lecture.</summary>
    private const string DownloadFunction = "sqm-attachment-download";

    /// <summary>
    /// Set as the content type of every PUT to a signed upload address; a server `invalid_type`
    /// error is reported as write_failed.
    /// </summary>
    private const string PngContentType = "image/png";

    /// <summary>Projet Supabase qui héberge les Edge Functions.</summary>
    private static string SupabaseUrl => Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://supabase-project.example");

    /// <summary>
    /// Sent as the `apikey` header, together with the user's bearer token, on each Edge Function
    /// call made by PostAsync.
    /// </summary>
    private const string SupabaseAnonKey = "<SUPABASE_PUBLISHABLE_KEY>";

    /// <summary>Taille maximale quand l'artefact n'en déclare pas.</summary>
    private const long DefaultMaxBytes = 20L * 1024 * 1024;

    private readonly ISupabaseAuthService _auth;
    /// <summary>
    /// Downloaded bytes are stored beneath this root, in a subfolder for each user id.
    /// </summary>
    private readonly string _cacheRoot;

    public R2ViewpointBlobStore(ISupabaseAuthService auth)
        : this(auth, DefaultCacheRoot) { }

    public R2ViewpointBlobStore(ISupabaseAuthService auth, string cacheRoot)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        // A null, empty or whitespace-only root falls back to DefaultCacheRoot instead of
        // throwing, so cache paths are never built on a blank root.
        _cacheRoot = string.IsNullOrWhiteSpace(cacheRoot) ? DefaultCacheRoot : cacheRoot;
    }

    /// <summary>Racine du cache local.</summary>
    public static string DefaultCacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lordador", "Production", "viewpoints-cloud");

    private Guid CurrentUserId
    {
        get
        {
            var raw = _auth?.CurrentUser?.Id;
            // Guid.Empty when nobody is signed in or the id is not a GUID; CachePathOf then
            // returns null, and the cache is skipped for both reads and writes.
            return !string.IsNullOrWhiteSpace(raw) && Guid.TryParse(raw, out var id) ? id : Guid.Empty;
        }
    }

    // ==================== dépôt ====================

    /// <summary>
    /// Réserve un objet via l'action `presign` de `sqm-attachment-upload` ; le client
    /// téléverse ensuite le PNG lui-même (<see cref="PutAsync"/>) puis le confirme
    /// (<see cref="ConfirmAsync"/>).
    /// </summary>
    public async Task<BlobTargetResult> RequestTargetAsync(Guid orgId, Guid topicId, Guid viewpointGuid, string artefact,
        long declaredBytes, CancellationToken ct)
    {
        // An artefact with no server word is rejected here, before any network call is made.
        var word = R2BlobKeys.ServerWordFor(artefact);
        if (word is null)
        {
            Log.Warning("R2ViewpointBlobStore: artefact sans foyer dans le nuage — {Artefact}. Seuls `snapshot` et `thumb` existent côté serveur.",
                artefact);
            return BlobTargetResult.BadKey();
        }

        // Uses the per-word ceiling, or 20 MiB (20 × 1024 × 1024 = 20,971,520 bytes) when the word
        // has none. A declared size equal to the limit passes, while one byte more returns
        // TooLarge without contacting the server.
        var maxBytes = R2BlobKeys.MaxBytesForWord(word) ?? DefaultMaxBytes;
        if (declaredBytes > maxBytes)
            return BlobTargetResult.TooLarge(declaredBytes, maxBytes);

        // GUIDs are sent in "D" format, hyphenated and without braces.
        var requestBody = new JObject
        {
            ["action"] = "presign",
            ["orgId"] = orgId.ToString("D"),
            ["topicId"] = topicId.ToString("D"),
            ["viewpointGuid"] = viewpointGuid.ToString("D"),
            ["artefact"] = word,
            ["declaredBytes"] = declaredBytes,
        };

        // PostAsync returns (0, null) when the network fails and (401, null) when there is no
        // session; TargetFailure maps both to offline.
        var (status, result) = await PostAsync(UploadFunction, requestBody, ct).ConfigureAwait(false);
        var resultBody = result as JObject;
        var error = ErrorOf(resultBody);

        // `object_exists` : les octets sont déjà déposés ; la clé renvoyée suffit à
        // reprendre par la confirmation, sans second dépôt.
        if (status == 409 && string.Equals(error, "object_exists", StringComparison.Ordinal))
        {
            // A malformed key in a 409 reply does not trigger the shortcut. The reply falls
            // through to TargetFailure, where (409, "object_exists") matches no arm and becomes
            // write_failed.
            var existingKey = TextOf(resultBody, "key");
            if (R2BlobKeys.IsWellFormed(existingKey))
            {
                Log.Information("R2ViewpointBlobStore: octets déjà déposés pour {Key} — reprise par confirmation, sans second dépôt.",
                    existingKey);
                // A null UploadLocation with AlreadyDeposited set makes PutAsync succeed without
                // sending anything; the caller must still run ConfirmAsync.
                return BlobTargetResult.Ok(new BlobTarget
                {
                    Key = existingKey!,
                    UploadLocation = null,
                    MaxBytes = maxBytes,
                    AlreadyDeposited = true,
                });
            }
        }

        // A 2xx reply that still carries an `error` field counts as a failure.
        if (status is < 200 or >= 300 || error is not null)
            return TargetFailure(status, error, declaredBytes, maxBytes, "presign");

        var key = TextOf(resultBody, "key");
        // Accepts either `uploadUrl` or `url` and prefers `uploadUrl` when both are present.
        var uploadUrl = TextOf(resultBody, "uploadUrl") ?? TextOf(resultBody, "url");
        if (!R2BlobKeys.IsWellFormed(key) || string.IsNullOrEmpty(uploadUrl))
        {
            Log.Warning("R2ViewpointBlobStore: réponse `presign` inexploitable (clé={Key})", key);
            return BlobTargetResult.BadKey();
        }

        // A numeric `maxBytes` from the server replaces the local ceiling, and PutAsync checks the
        // real byte count against it.
        return BlobTargetResult.Ok(new BlobTarget
        {
            Key = key!,
            UploadLocation = uploadUrl,
            MaxBytes = LongOf(resultBody, "maxBytes") ?? maxBytes,
        });
    }

    /// <summary>
    /// Réserve la révision qui remplace un objet existant via l'action `replace`
    /// de <c>sqm-attachment-upload</c> ; le client envoie ensuite les octets lui-même
    /// (<see cref="PutAsync"/>), comme pour l'entrée initiale.
    /// </summary>
    public async Task<BlobTargetResult> RequestReplacementAsync(Guid orgId, Guid topicId, Guid viewpointGuid,
        Guid viewpointRowId, string artefact, long declaredBytes, CancellationToken ct)
    {
        var word = R2BlobKeys.ServerWordFor(artefact);
        // Guid.Empty as the row id is rejected, because a replacement must name an existing row.
        if (word is null || viewpointRowId == Guid.Empty)
        {
            Log.Warning("R2ViewpointBlobStore: remplacement impossible — artefact {Artefact}, ligne {RowId}. Seuls `snapshot` et `thumb` d'une ligne existante se remplacent.",
                artefact, viewpointRowId);
            return BlobTargetResult.BadKey();
        }

        var maxBytes = R2BlobKeys.MaxBytesForWord(word) ?? DefaultMaxBytes;
        if (declaredBytes > maxBytes)
            return BlobTargetResult.TooLarge(declaredBytes, maxBytes);

        // The request names the row only by `viewpointId`. orgId, topicId and viewpointGuid are
        // used afterwards, only to check the key the server returns.
        var requestBody = new JObject
        {
            ["action"] = "replace",
            ["viewpointId"] = viewpointRowId.ToString("D"),
            ["artefact"] = word,
            ["declaredBytes"] = declaredBytes,
        };

        var (status, result) = await PostAsync(UploadFunction, requestBody, ct).ConfigureAwait(false);
        var resultBody = result as JObject;
        var replaceError = ErrorOf(resultBody);
        // Unlike presign, there is no `object_exists` shortcut here: every error goes straight to
        // TargetFailure.
        if (status is < 200 or >= 300 || replaceError is not null)
            return TargetFailure(status, replaceError, declaredBytes, maxBytes, "replace");

        var key = TextOf(resultBody, "key");
        var uploadUrl = TextOf(resultBody, "uploadUrl") ?? TextOf(resultBody, "url");

        // La clé reçue doit être du même viewpoint et de la même sœur d'artefact,
        // et porter une révision explicite (>= 1) — sinon une réponse corrompue
        // ferait deviner à PutAsync une autre cible.
        var revision = R2BlobKeys.RevisionOf(key);
        // For example, a key for another viewpoint, a `thumb` key when `snapshot` was requested,
        // or a key with revision 0 or no revision at all each produce BadKey.
        if (!R2BlobKeys.Matches(key, orgId, topicId, viewpointGuid)
            || !string.Equals(R2BlobKeys.ArtefactWordOf(key), word, StringComparison.Ordinal)
            || !revision.HasValue || revision.Value <= 0
            || string.IsNullOrEmpty(uploadUrl))
        {
            Log.Warning("R2ViewpointBlobStore: réponse `replace` inexploitable pour {Guid} (clé={Key})",
                viewpointGuid, key);
            return BlobTargetResult.BadKey();
        }

        return BlobTargetResult.Ok(new BlobTarget
        {
            Key = key!,
            UploadLocation = uploadUrl,
            MaxBytes = LongOf(resultBody, "maxBytes") ?? maxBytes,
        });
    }

    /// <summary>
    /// Dépôt des octets à l'adresse signée par <see cref="RequestTargetAsync"/>. Quand
    /// <c>object_exists</c> a dit que les octets sont déjà là, rien n'est envoyé ; sans
    /// adresse, le dépôt échoue.
    /// </summary>
    public async Task<BlobWriteResult> PutAsync(BlobTarget target, byte[] bytes, CancellationToken ct)
    {
        // Checks run in order: key, then bytes, then size. A null target is reported with a null
        // key.
        if (target is null || !R2BlobKeys.IsWellFormed(target.Key))
            return BlobWriteResult.Fail(target?.Key, "bad_key");
        if (bytes is null || bytes.Length == 0)
            return BlobWriteResult.Fail(target.Key, "write_failed");
        // The limit is target.MaxBytes, which may be the server's value rather than the local
        // ceiling.
        if (bytes.Length > target.MaxBytes)
            return BlobWriteResult.Fail(target.Key, "too_large");

        var count = bytes.Length;
        // The result reports the local byte count even though nothing is sent.
        if (target.AlreadyDeposited)
            return BlobWriteResult.Ok(target.Key, count);

        if (string.IsNullOrEmpty(target.UploadLocation))
        {
            Log.Warning("R2ViewpointBlobStore: cible sans destination pour {Key} — rien n'est déposé", target.Key);
            return BlobWriteResult.Fail(target.Key, "write_failed");
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, target.UploadLocation);
            // The content is owned by the request and is disposed along with it.
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(PngContentType);
            request.Content = content;

            // The request carries no Supabase headers; only the signed address is used.
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return BlobWriteResult.Ok(target.Key, count);

            Log.Warning("R2ViewpointBlobStore: dépôt refusé {Status} pour {Key}",
                (int)response.StatusCode, target.Key);
            return BlobWriteResult.Fail(target.Key, "write_failed");
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ct, is reported as offline rather than
            // thrown.
            Log.Warning(ex, "R2ViewpointBlobStore: dépôt impossible pour {Key}", target.Key);
            return BlobWriteResult.Fail(target.Key, "offline");
        }
    }

    /// <summary>
    /// Confirmation du dépôt auprès de `sqm-attachment-upload` ; aucun succès ne circule
    /// sans elle.
    /// </summary>
    public async Task<BlobWriteResult> ConfirmAsync(BlobTarget target, CancellationToken ct)
    {
        if (target is null || !R2BlobKeys.IsWellFormed(target.Key))
            return BlobWriteResult.Fail(target?.Key, "bad_key");

        var requestBody = new JObject
        {
            ["action"] = "confirm",
            ["key"] = target.Key,
        };

        // Confirmation sends only the key; the server works out which deposit it refers to from
        // that key.
        var (status, result) = await PostAsync(UploadFunction, requestBody, ct).ConfigureAwait(false);
        var resultBody = result as JObject;
        var error = ErrorOf(resultBody);
        if (status is < 200 or >= 300 || error is not null)
        {
            Log.Warning("R2ViewpointBlobStore: confirmation refusée {Status}/{Error} pour {Key}",
                status, error, target.Key);
            // For example, (0, _) gives offline, (_, "not_a_member") gives forbidden, and (_,
            // "upload_not_found") gives not_found.
            return BlobWriteResult.Fail(target.Key, WriteFailureCode(status, error));
        }

        // Remplacement : une clé de révision confirmée sans `replaced: true` est un
        // échec — la ligne n'a pas basculé sur la nouvelle révision.
        var revision = R2BlobKeys.RevisionOf(target.Key);
        // Keys with no revision, as from the initial presign, skip this check. A key with revision
        // 2 fails when `replaced` is missing, false, or the string "true" rather than a JSON
        // boolean.
        if (revision is > 0 && !IsTrue(resultBody, "replaced"))
        {
            Log.Warning("R2ViewpointBlobStore: confirmation sans bascule pour {Key} — la ligne n'a pas été mise à jour",
                target.Key);
            return BlobWriteResult.Fail(target.Key, "write_failed");
        }

        // The reported size is the server's `bytes` value, or 0 when the reply has no numeric
        // `bytes`.
        return BlobWriteResult.Ok(target.Key, LongOf(resultBody, "bytes") ?? 0L);
    }

    // ==================== lecture ====================

    /// <summary>
    /// Octets de restitution : cache local d'abord, puis adresse signée à courte durée.
    /// null si les octets sont hors portée.
    /// </summary>
    public async Task<byte[]> ReadAsync(string key, CancellationToken ct)
    {
        // Malformed keys return null without touching the cache or the network.
        if (!R2BlobKeys.IsWellFormed(key))
            return null;

        // A cache hit returns immediately, with no call to the server.
        var cached = ReadCache(key);
        if (cached != null)
            return cached;

        var url = await PresignGetAsync(key, ct).ConfigureAwait(false);
        if (url is null)
            return null;

        try
        {
            // The signed GET goes straight to storage, without the Supabase headers.
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("R2ViewpointBlobStore: téléchargement {Status} pour {Key}",
                    (int)response.StatusCode, key);
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // Each successful download is written to the cache, and WriteCache skips empty bodies.
            WriteCache(key, bytes);
            return bytes;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "R2ViewpointBlobStore: téléchargement impossible pour {Key}", key);
            return null;
        }
    }

    /// <summary>Présence : cache local d'abord, puis existence côté R2 par requête Range.</summary>
    public async Task<bool> ExistsAsync(string key, CancellationToken ct)
    {
        if (!R2BlobKeys.IsWellFormed(key))
            return false;
        // SafeFileExists returns false for the null path produced when no user is signed in, so
        // the check falls through to the network.
        if (SafeFileExists(CachePathOf(key)))
            return true;

        var url = await PresignGetAsync(key, ct).ConfigureAwait(false);
        if (url is null)
            return false;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The 0–0 range asks for only the first byte, so no full download is needed; either
            // 206 or 200 (when the range is ignored) counts as present.
            request.Headers.Range = new RangeHeaderValue(0, 0);
            // ResponseHeadersRead completes as soon as the headers arrive, so no body is buffered.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Any failure is logged at Debug level and reported as absent.
            Log.Debug(ex, "R2ViewpointBlobStore: existence indéterminable pour {Key}", key);
            return false;
        }
    }

    /// <summary>
    /// Aucune action serveur ne supprime un objet : la suppression échoue toujours.
    /// </summary>
    public Task<BlobWriteResult> DeleteAsync(string key, CancellationToken ct)
    {
        // The returned task is already completed; callers always get write_failed, and the key is
        // only logged.
        Log.Warning("R2ViewpointBlobStore: aucune action serveur ne supprime un objet — {Key} reste dans le seau.", key);
        return Task.FromResult(BlobWriteResult.Fail(key, "write_failed"));
    }

    // ==================== IBcfAttachmentReader ====================

    Guid IBcfAttachmentReader.CurrentUserId => CurrentUserId;

    /// <summary>
    /// Pièce jointe BCF lue par une adresse signée, sans passer par le cache local.
    /// null si elle est hors portée.
    /// </summary>
    public async Task<byte[]> ReadAttachmentAsync(string key, CancellationToken ct)
    {
        // Only keys accepted by BcfAttachmentRules are fetched. Nothing is read from or written to
        // the cache here.
        if (!BcfAttachmentRules.IsAttachmentKey(key))
            return null;

        var url = await PresignGetAsync(key, ct).ConfigureAwait(false);
        if (url is null)
            return null;

        try
        {
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("R2ViewpointBlobStore: pièce jointe {Status} pour {Key}",
                    (int)response.StatusCode, key);
                return null;
            }
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "R2ViewpointBlobStore: pièce jointe impossible à télécharger ({Key})", key);
            return null;
        }
    }

    // ==================== protocole d'adresses signées ====================

    /// <summary>
    /// Adresse signée de lecture pour un objet ; null si la clé est absente de `urls`.
    /// </summary>
    private async Task<string> PresignGetAsync(string key, CancellationToken ct)
    {
        // The download function takes a `keys` array; only a single key is requested here.
        var requestBody = new JObject
        {
            ["action"] = "presign",
            ["keys"] = new JArray { key },
        };

        var (status, result) = await PostAsync(DownloadFunction, requestBody, ct).ConfigureAwait(false);
        var resultBody = result as JObject;
        if (status is < 200 or >= 300 || ErrorOf(resultBody) is not null)
        {
            Log.Warning("R2ViewpointBlobStore: signature de lecture refusée {Status} pour {Key}", status, key);
            return null;
        }

        // The reply is expected to hold a `urls` object keyed by the requested key. A missing
        // entry, a null entry, or a reply without `urls` gives null, which every caller treats as
        // out of reach.
        var urls = resultBody?["urls"] as JObject;
        var token = urls?[key];
        return token is null || token.Type == JTokenType.Null ? null : (string)token;
    }

    // ==================== cache local ====================

    private string CachePathOf(string key)
    {
        var userId = CurrentUserId;
        if (userId == Guid.Empty)
            return null;
        // Slashes in the key become directory separators. For example, a key "x/y/z" maps to
        // root\<user id>\x\y\z on Windows.
        return Path.Combine(_cacheRoot, userId.ToString("D"), key.Replace('/', Path.DirectorySeparatorChar));
    }

    private byte[] ReadCache(string key)
    {
        try
        {
            var path = CachePathOf(key);
            // A null path (no user) or a missing file is a miss, not an error.
            return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and permission errors count as cache misses; any other exception propagates to
            // ReadAsync.
            Log.Debug(ex, "R2ViewpointBlobStore: cache illisible pour {Key}", key);
            return null;
        }
    }

    private void WriteCache(string key, byte[] bytes)
    {
        // Nothing is written for a null or empty byte array.
        if (bytes is null || bytes.Length == 0)
            return;

        try
        {
            var path = CachePathOf(key);
            if (path is null)
                return;
            var folder = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(folder))
                return;
            // Creates the nested folders that the key's segments imply; this is a no-op when they
            // already exist.
            Directory.CreateDirectory(folder);
            // Any earlier cached copy at the same path is overwritten.
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed cache write is logged only, so ReadAsync still returns the downloaded
            // bytes.
            Log.Debug(ex, "R2ViewpointBlobStore: cache non écrit pour {Key}", key);
        }
    }

    private static bool SafeFileExists(string path)
    {
        // A null path means no user is signed in, so nothing can be cached.
        if (string.IsNullOrEmpty(path))
            return false;
        try
        {
            return File.Exists(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "R2ViewpointBlobStore: cache inaccessible ({Path})", path);
            return false;
        }
    }

    // ==================== Edge Functions ====================

    /// <summary>POST d'une Edge Function avec le JWT utilisateur. (0, null) = le nuage n'a pas répondu.</summary>
    private async Task<(int status, JToken json)> PostAsync(string function, JObject body, CancellationToken ct)
    {
        string accessToken;
        try
        {
            // A failure to get a token is reported as 401 with no body, so WriteFailureCode turns
            // it into offline, just like a network failure.
            accessToken = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "R2ViewpointBlobStore {Function}: pas de session", function);
            return (401, null);
        }

        // Trimming the trailing slash avoids a double slash before `/functions/v1/`.
        var url = SupabaseUrl.TrimEnd('/') + "/functions/v1/" + function;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("apikey", SupabaseAnonKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The body is serialised as compact UTF-8 JSON.
            request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read for every status, so error codes sent with 4xx or 5xx replies still
            // reach callers.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            JToken json = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // DateParseHandling.None : les chaînes de date restent du texte.
                    using var reader = new JsonTextReader(new StringReader(text))
                    {
                        DateParseHandling = DateParseHandling.None,
                    };
                    // The parsed token may be any JSON kind. Callers cast it to JObject and treat
                    // any other shape as a missing body.
                    json = JToken.ReadFrom(reader);
                }
            }
            catch
            {
                // Corps non-JSON (erreur proxy) — seul le statut est rendu.
            }

            // The status is returned even when parsing failed, with json left null.
            return ((int)response.StatusCode, json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "R2ViewpointBlobStore {Function}: échec réseau", function);
            // Cancellation through ct also lands here and comes back as (0, null).
            return (0, null);
        }
    }

    /// <summary>
    /// Cause d'échec de dépôt à partir du statut et du code d'erreur d'une Edge Function.
    /// </summary>
    private static string WriteFailureCode(int status, string error) => (status, error) switch
    {
        (0, _) or (401, _) => "offline",
        (_, "forbidden_not_author") => "not_author",
        (_, "not_a_member") => "forbidden",
        (_, "invalid_size") => "too_large",
        (_, "invalid_type") => "write_failed",
        (_, "upload_not_found")
            or (_, "topic_not_found")
            or (_, "viewpoint_not_found") => "not_found",
        (_, "invalid_artefact")
            or (_, "bad_ids")
            or (_, "bad_json")
            or (_, "forbidden_key")
            or (_, "unknown_action") => "bad_key",
        (413, _) => "too_large",
        _ => "write_failed",
    };

    /// <summary>
    /// Logs the refusal, then turns the code into a BlobTargetResult, using the dedicated factories
    /// for too_large and bad_key.
    /// </summary>
    private static BlobTargetResult TargetFailure(int status, string error, long declaredBytes, long maxBytes, string action)
    {
        Log.Warning("R2ViewpointBlobStore: `{Action}` refusé {Status}/{Error}", action, status, error);
        // WriteFailureCode checks its arms in order. Status 0 or 401 wins over any error, so (401,
        // "invalid_size") gives offline. Error arms come before the 413 arm, so (413, "bad_ids")
        // gives bad_key, while (413, null) gives too_large.
        var code = WriteFailureCode(status, error);
        if (code == "too_large")
            return BlobTargetResult.TooLarge(declaredBytes, maxBytes);
        if (code == "bad_key")
            return BlobTargetResult.BadKey();
        // Other codes keep maxBytes, so the caller still learns the limit that applied.
        return new BlobTargetResult { FailureCode = code, MaxBytes = maxBytes };
    }

    private static string ErrorOf(JObject body)
    {
        if (body is null)
            return null;
        var token = body["error"];
        if (token is null || token.Type == JTokenType.Null)
            return null;
        // A number or boolean token becomes its text. A whitespace-only error counts as no error.
        var text = ((string)token)?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static string TextOf(JObject body, string field)
    {
        // Uses the same rules as ErrorOf: null, JSON null, empty or blank values all give null.
        var token = body?[field];
        if (token is null || token.Type == JTokenType.Null)
            return null;
        var text = ((string)token)?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>Un booléen explicite — un booléen absent n'est pas un `true`.</summary>
    private static bool IsTrue(JObject body, string field)
    {
        var token = body?[field];
        // Only a real JSON boolean counts; the string "true" or the number 1 gives false.
        return token is not null && token.Type == JTokenType.Boolean && token.Value<bool>();
    }

    private static long? LongOf(JObject body, string field)
    {
        var token = body?[field];
        // Only integer and float tokens are read; a string holding digits gives null.
        if (token is null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float))
            return null;
        return token.Value<long?>();
    }
}
