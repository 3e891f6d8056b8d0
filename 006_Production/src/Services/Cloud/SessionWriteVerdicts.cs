using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;

namespace Production.Services.Cloud;

/// <summary>
/// Lecture d'une réponse de la fonction <c>sqm-bcf-sessions create</c>.
/// Les statuts hors 2xx passent par <see cref="PostgrestVerdict"/> ; seule
/// l'hydratation de session reste propre à ce parseur.
/// </summary>
internal static class SessionWriteVerdicts
{
    /// <summary> Refus serveur, éventuellement précisé par un champ. </summary>
    public const string CodeRefused = "refused";

    /// <summary> Cible introuvable. </summary>
    public const string CodeNotFound = "notFound";

    public const string CodeArchived = "archived";

    public const string CodeMismatch = "mismatch";

    /// <summary> Personne inconnue, identifiant renvoyé dans <c>userId</c>. </summary>
    public const string CodeUnknownPerson = "unknownPerson";

    /// <summary>
    /// Lit la réponse et hydrate la session créée, ou traduit le code d'erreur renvoyé.
    /// </summary>
    public static DataResult<BcfSession> ReadCreate(int status, JObject body)
    {
        // Non-2xx statuses go to the shared reader, so the codes below are only read from 2xx
        // bodies.
        if (status is < 200 or >= 300)
            return PostgrestVerdict.Read<BcfSession>(status, body, null);

        if (body is null)
            return new DataResult<BcfSession>.Failed("bad_response", "réponse vide");

        // Success requires a JSON boolean true. An "ok" field written as the string "true" falls
        // through to reading the error code.
        if (IsTrue(body["ok"]))
        {
            var row = body["session"] as JObject;
            if (row is null)
                return new DataResult<BcfSession>.Failed("bad_response", "succès sans ligne de session");
            return new DataResult<BcfSession>.Ok(BcfRowCodec.ReadSession(row, ParticipantsOf(body)));
        }

        var code = PostgrestVerdict.ErrorCodeOf(body);
        switch (code)
        {
            case CodeNotFound:
                return new DataResult<BcfSession>.NotFound();
            case CodeRefused:
            {
                var field = Text(body["field"]);
                // The refused field is appended to the code, so a refusal on "title" gives
                // "refused:title".
                return new DataResult<BcfSession>.Forbidden(field is not null ? $"{CodeRefused}:{field}" : CodeRefused);
            }
            case CodeUnknownPerson:
                return new DataResult<BcfSession>.Failed(CodeUnknownPerson, Text(body["userId"]) ?? string.Empty);
            // A 2xx response with no "ok" and no code is reported as a malformed response, not as
            // success.
            case null:
                return new DataResult<BcfSession>.Failed("bad_response", "échec sans code");
            default:
                return new DataResult<BcfSession>.Failed(code, PostgrestVerdict.DetailOf(body) ?? string.Empty);
        }
    }

    private static IReadOnlyList<Guid> ParticipantsOf(JObject body)
    {
        var ids = new List<Guid>();
        if (body["participants"] is JArray participants)
        {
            foreach (var token in participants)
            {
                var raw = Text(token);
                // Unreadable and empty ids are dropped silently. A duplicate id is kept as many
                // times as it appears.
                if (raw is not null && Guid.TryParse(raw, out var id) && id != Guid.Empty)
                    ids.Add(id);
            }
        }

        return ids;
    }

    private static bool IsTrue(JToken token)
        => token is not null && token.Type == JTokenType.Boolean && token.Value<bool>();

    private static string Text(JToken token)
    {
        if (token is null || token.Type == JTokenType.Null)
            return null;
        var value = ((string)token)?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
