/*
 * Uploads one locally stored check-in image and returns the remote key the server confirmed for
 * it. UploadAsync first checks a per-client cache. It then reads and type-checks the bytes and
 * runs UploadOnceAsync, which presigns, PUTs the bytes to the returned URL and confirms the key.
 * When confirm answers 404 with a NotFound verdict, the whole presign, PUT and confirm sequence
 * runs one more time, and that second result is final. Only an Ok verdict is cached, under the
 * client id and local key, guarded by one lock; Forget and ForgetAll clear that cache.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Production.Services.Data.CheckInAttachments;

namespace Production.Services.Data.Supabase
{
    /// <summary>
    /// Moves one offline check-in image into the private pool through the
    /// sqm-checkin-upload function. Flow: presign(targetId, clientId, mime) ->
    /// {key, url, contentType} -> PUT the bytes -> confirm(key).
    /// A 5xx maps to Failed internal; a 404 NotFound on confirm sends the whole
    /// presign/confirm pair once more. A remote key confirmed for a local image is
    /// remembered per client and returned without uploading again.
    /// </summary>
    internal sealed class CheckInImageUploader
    {
        internal const string FunctionSlug = "sqm-checkin-upload";
        internal const string PngMime = "image/png";
        internal const string JpegMime = "image/jpeg";

        private readonly SqmRestClient _rest;
        private readonly ICheckInBlobStore _blobs;
        private readonly object _gate = new object();
        /// <summary>
        /// Remote keys already confirmed, keyed first by client id and then by local image key;
        /// every read and write takes _gate so calls from different threads see a consistent map.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, string>> _confirmed
            = new System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, string>>();

        public CheckInImageUploader(SqmRestClient rest, ICheckInBlobStore blobs)
        {
            _rest = rest ?? throw new ArgumentNullException(nameof(rest));
            _blobs = blobs ?? throw new ArgumentNullException(nameof(blobs));
        }

        public async Task<DataResult<string>> UploadAsync(Guid targetId, Guid clientId, string localKey, CancellationToken ct)
        {
            // The cache is checked before the key is validated or the blob read, so a repeated
            // upload of the same image for the same client does no I/O or network call.
            string existing = Recall(clientId, localKey);
            if (existing != null) return new DataResult<string>.Ok(existing);
            if (!CheckInBlobKeys.IsWellFormed(localKey))
            {
                return new DataResult<string>.Failed("bad_local_key", localKey ?? string.Empty);
            }
            byte[] bytes = await _blobs.ReadAsync(localKey, ct).ConfigureAwait(false);
            // A null or empty read is reported as a missing image rather than sent as a zero-byte
            // upload.
            if (bytes == null || bytes.Length == 0)
                return new DataResult<string>.Failed("local_image_missing", localKey);
            string mime = SniffMime(bytes);
            if (mime == null) return new DataResult<string>.Failed("bad_image", localKey);

            // At most two attempts run: the second happens only when confirm's verdict was
            // NotFound on a 404, and any other failure, including Offline, is returned as is.
            Attempt first = await UploadOnceAsync(targetId, clientId, bytes, mime, ct).ConfigureAwait(false);
            Attempt settled = first.ConfirmNotFound
                ? await UploadOnceAsync(targetId, clientId, bytes, mime, ct).ConfigureAwait(false)
                : first;
            // Only a successful verdict is cached, so a failed upload is tried again in full on
            // the next call.
            if (settled.Verdict is DataResult<string>.Ok ok) Remember(clientId, localKey, ok.Value);
            return settled.Verdict;
        }

        public void Forget(Guid clientId) { lock (_gate) _confirmed.Remove(clientId); }

        public void ForgetAll() { lock (_gate) _confirmed.Clear(); }

        /// <summary>PNG or JPEG by magic bytes, or null.</summary>
        internal static string SniffMime(byte[] bytes)
        {
            if (bytes == null) return null;
            // Matches the eight-byte PNG signature, then the three-byte JPEG prefix; the length
            // checks make short buffers, such as a two-byte array, fall through to null instead of
            // indexing out of range.
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A) return PngMime;
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return JpegMime;
            return null;
        }

        private async Task<Attempt> UploadOnceAsync(Guid targetId, Guid clientId, byte[] bytes, string mime, CancellationToken ct)
        {
            // Ids go out in "D" format, hyphenated and without braces.
            var presignBody = new JObject { ["action"] = "presign", ["targetId"] = targetId.ToString("D"), ["clientId"] = clientId.ToString("D"), ["mime"] = mime };
            DataResult<JObject> presigned = EfVerdict(await _rest.FunctionAsync(FunctionSlug, presignBody, ct).ConfigureAwait(false),
                body => body as JObject);
            // A failed presign keeps its kind (Offline, NotFound, Forbidden or Failed) but takes
            // the string payload type; wrapping it with Done means it is never retried.
            if (!(presigned is DataResult<JObject>.Ok pok)) return Done(Retype<JObject, string>(presigned));

            string key = Str(pok.Value, "key"), url = Str(pok.Value, "url"), contentType = Str(pok.Value, "contentType");
            // Str treats a missing, non-string or empty field as absent, so if any one of the
            // three is absent the attempt ends as bad_response.
            if (key == null || url == null || contentType == null) return Done(new DataResult<string>.Failed("bad_response", "presign"));

            RestResponse put = await _rest.PutBytesAsync(url, bytes, contentType, ct).ConfigureAwait(false);
            if (put.Offline) return Done(new DataResult<string>.Offline());
            // Storage answers bypass SqmVerdicts: any status of 400 or above becomes put_failed
            // with the status as detail, for example 403 gives Failed("put_failed", "403").
            if (put.Status >= 400) return Done(new DataResult<string>.Failed("put_failed", put.Status.ToString(CultureInfo.InvariantCulture)));

            var confirmBody = new JObject { ["action"] = "confirm", ["key"] = key };
            RestResponse confirm = await _rest.FunctionAsync(FunctionSlug, confirmBody, ct).ConfigureAwait(false);
            // The confirm body is ignored; on success the verdict carries the key that presign
            // returned.
            DataResult<string> verdict = EfVerdict<string>(confirm, _ => key);
            if (verdict is DataResult<string>.Ok) return Done(verdict);
            // NotFound only comes from an ok=false envelope whose code is bad_target, no_schema or
            // not_found; a 404 without an envelope maps to rpc_missing and is not retried.
            bool notFound = confirm.Status == 404 && verdict is DataResult<string>.NotFound;
            return new Attempt { Verdict = verdict, ConfirmNotFound = notFound };
        }

        /// <summary>A completed 5xx becomes Failed internal with the response's error
        /// text; everything else goes through SqmVerdicts.</summary>
        private static DataResult<T> EfVerdict<T>(RestResponse r, System.Func<JToken, T> map)
        {
            // An Offline response skips this branch and maps to Offline. A completed 5xx uses the
            // response's Error text, which ReadResponseAsync fills only when the body was not
            // JSON, so a JSON error body gives an empty detail here.
            if (!r.Offline && r.Status >= 500)
                return new DataResult<T>.Failed("internal", r.Error ?? string.Empty);
            return SqmVerdicts.ToResult(r, map);
        }

        private static Attempt Done(DataResult<string> verdict) { return new Attempt { Verdict = verdict }; }

        private string Recall(Guid clientId, string localKey)
        {
            if (string.IsNullOrEmpty(localKey)) return null;
            lock (_gate)
            {
                System.Collections.Generic.Dictionary<string, string> byImage;
                // Yields null when the client has no entries or this image was never confirmed for
                // it.
                return _confirmed.TryGetValue(clientId, out byImage) && byImage.TryGetValue(localKey, out string remote) ? remote : null;
            }
        }

        private void Remember(Guid clientId, string localKey, string remoteKey)
        {
            lock (_gate)
            {
                if (!_confirmed.TryGetValue(clientId, out System.Collections.Generic.Dictionary<string, string> byImage))
                {
                    // Ordinal comparison keeps local keys case-sensitive and independent of
                    // culture.
                    byImage = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
                    _confirmed[clientId] = byImage;
                }
                byImage[localKey] = remoteKey;
            }
        }

        private static string Str(JObject obj, string name)
        {
            JToken t = obj?[name];
            return t != null && t.Type == JTokenType.String && !string.IsNullOrEmpty((string)t) ? (string)t : null;
        }

        /// <summary>Same status-to-verdict mapping, different payload type.</summary>
        internal static DataResult<TOut> Retype<TIn, TOut>(DataResult<TIn> verdict)
        {
            switch (verdict)
            {
                case DataResult<TIn>.Offline _: return new DataResult<TOut>.Offline();
                case DataResult<TIn>.NotFound _: return new DataResult<TOut>.NotFound();
                case DataResult<TIn>.Forbidden f: return new DataResult<TOut>.Forbidden(f.Code);
                case DataResult<TIn>.Failed f: return new DataResult<TOut>.Failed(f.Code, f.Detail);
                // Ok has no case here, so a success would become Failed bad_response naming its
                // type; UploadOnceAsync only passes non-Ok verdicts.
                default: return new DataResult<TOut>.Failed("bad_response", verdict?.GetType().Name ?? "null");
            }
        }

        private sealed class Attempt
        {
            /// <summary>
            /// Final unless ConfirmNotFound asks UploadAsync for one more full attempt.
            /// </summary>
            public DataResult<string> Verdict;
            public bool ConfirmNotFound;
        }
    }
}
