using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Production.Services.Data.Supabase
{
    /// <summary>
    /// Maps a transport response to a DataResult.
    /// </summary>
    internal static class SqmVerdicts
    {
        /// <summary>
        /// Offline stays Offline. 401 is Failed unauthenticated. A body with ok=true
        /// maps through the caller's payload rule; ok=false classifies the envelope
        /// code: membership codes are Forbidden, missing targets are NotFound, input
        /// codes are Failed with the body's key, anything else is Failed with the code.
        ///
        /// Without an envelope: 404 is Failed rpc_missing; 400 is Failed with the
        /// database code (a 23514 status_scope: violation becomes bad_value/status);
        /// 5xx is Failed internal; anything else is Failed bad_response.
        /// </summary>
        public static DataResult<T> ToResult<T>(RestResponse r, Func<JToken, T> map)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            if (map == null) throw new ArgumentNullException(nameof(map));

            // Offline comes before any status check; a 0 status with offline false falls through
            // to bad_response.
            if (r.Offline) return new DataResult<T>.Offline();

            if (r.Status == 401)
                return new DataResult<T>.Failed("unauthenticated", MessageOf(r.Body as JObject) ?? r.Error ?? string.Empty);

            var body = r.Body as JObject;
            // Only a JSON boolean counts; "true" as a string or 1 leaves the envelope
            // unrecognised.
            bool? okFlag = OkFlag(r.Body);
            // The caller's map receives the whole body, not one field of it.
            if (okFlag == true) return new DataResult<T>.Ok(map(r.Body));

            if (okFlag == false)
            {
                // A non-empty code has to be a string token; a missing code gives the default
                // branch with an empty code.
                string code = (string)body["code"] ?? string.Empty;
                switch (code)
                {
                    case "not_a_member":
                    case "not_assigned":
                    case "archived":
                    case "refused":
                        return new DataResult<T>.Forbidden(code);
                    case "bad_target":
                    case "no_schema":
                    case "not_found":
                        return new DataResult<T>.NotFound();
                    case "too_many":
                    case "bad_schema":
                    case "bad_value":
                    case "bad_image":
                    case "missing_field":
                    case "bad_image_key":
                    case "bad_request":
                        return new DataResult<T>.Failed(code, (string)body["key"] ?? string.Empty);
                    default:
                        return new DataResult<T>.Failed(code, string.Empty);
                }
            }

            // A 404 without an envelope means the endpoint is missing, whereas an envelope
            // NotFound means the target is missing.
            if (r.Status == 404)
                return new DataResult<T>.Failed("rpc_missing", MessageOf(body) ?? r.Error ?? string.Empty);
            if (r.Status == 400)
            {
                string dbCode = (string)body?["code"];
                // Postgres check_violation; only messages with the status_scope: prefix get the
                // specific mapping.
                if (dbCode == "23514")
                {
                    string message = MessageOf(body) ?? string.Empty;
                    if (message.StartsWith("status_scope:", StringComparison.Ordinal))
                        return new DataResult<T>.Failed("bad_value", "status");
                }
                return new DataResult<T>.Failed(dbCode ?? "bad_request", MessageOf(body) ?? r.Error ?? string.Empty);
            }
            if (r.Status >= 500)
                return new DataResult<T>.Failed("internal", MessageOf(body) ?? r.Error ?? string.Empty);
            // Covers 2xx bodies with no ok flag and statuses such as 403 or 409 that have no
            // envelope.
            return new DataResult<T>.Failed("bad_response", string.Empty);
        }

        private static bool? OkFlag(JToken body) => (body as JObject)?["ok"] is JToken ok
            && ok.Type == JTokenType.Boolean ? ok.Value<bool>() : (bool?)null;

        private static string MessageOf(JObject body) => (string)body?["message"];
    }
}
