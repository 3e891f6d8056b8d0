using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;

namespace Production.Services.Cloud;

/// <summary>
/// Lecteurs des réponses d'écriture du sujet et de ses commentaires, purs.
/// </summary>
internal static class TopicWriteVerdicts
{
    /// <summary>
    /// Failure codes read from the write responses; the SQL states are PostgreSQL error codes.
    /// </summary>
    public const string CodeStale = "stale";

    public const string CodeRefused = "refused";

    public const string CodeEmptyPatch = "empty_patch";

    public const string CodeBadValue = "bad_value";

    public const string SqlStateUniqueViolation = "23505";

    public const string SqlStateForeignKeyViolation = "23503";

    public const string SqlStateCheckViolation = "23514";

    /// <summary>
    /// Lit la réponse d'une mise à jour de l'en-tête du sujet : la ligne écrite,
    /// la ligne courante en cas de conflit, ou le refus et son champ.
    /// </summary>
    public static DataResult<BcfTopic> ReadPatch(int status, JObject body, Func<JObject, BcfTopic>? readTopic = null)
    {
        // A non-2xx status goes to the shared reader without a fallback topic.
        if (status < 200 || status >= 300)
            return PostgrestVerdict.Read<BcfTopic>(status, body, null);
        if (body == null)
            return new DataResult<BcfTopic>.Failed("bad_response", "réponse vide");
        readTopic ??= BcfRowCodec.ReadTopic;
        // Read before the branches because both the refusal and the generic failure carry it.
        string? field = Text(body["field"]);
        // Only a JSON true counts; a 2xx body without it falls through to the error-code switch.
        if (IsTrue(body["ok"]))
        {
            return body["topic"] is JObject json
                ? new DataResult<BcfTopic>.Ok(readTopic(json))
                : new DataResult<BcfTopic>.Failed(
                    "bad_response", "succès sans ligne de sujet");
        }
        // A stale write with the current row becomes a Conflict carrying that row; without the row
        // it is a plain failure.
        return PostgrestVerdict.ErrorCodeOf(body) switch
        {
            CodeStale when body["topic"] is JObject json =>
                new DataResult<BcfTopic>.Conflict(readTopic(json)),
            CodeStale => new DataResult<BcfTopic>.Failed(
                CodeStale, "ligne courante absente de la réponse"),
            CodeRefused => new DataResult<BcfTopic>.Forbidden(
                field is null ? CodeRefused : CodeRefused + ":" + field),
            null => new DataResult<BcfTopic>.Failed("bad_response", "échec sans code"),
            var code => new DataResult<BcfTopic>.Failed(
                code, field ?? PostgrestVerdict.DetailOf(body) ?? string.Empty),
        };
    }

    /// <summary>
    /// Lit la réponse d'une insertion : la première ligne rendue, l'échec
    /// <see cref="CodeBadValue"/> d'une violation de contrainte avec son détail,
    /// sinon le verdict commun.
    /// </summary>
    public static DataResult<T> ReadInsert<T>(int status, JToken? json, Func<JObject, T> read)
    {
        // PostgREST returns inserted rows as an array; only the first object is read and any
        // others are ignored.
        if (status >= 200 && status < 300)
        {
            JObject? inserted = (json as JArray)?.OfType<JObject>().FirstOrDefault();
            return inserted is null
                ? new DataResult<T>.Failed("no_representation", "insertion sans ligne rendue")
                : new DataResult<T>.Ok(read(inserted));
        }
        JObject? error = json as JObject;
        // A check violation whose message is exactly "bad_value" is reported as a bad value with
        // its details; other violations go to the shared verdict.
        if (PostgrestVerdict.ErrorCodeOf(error) == SqlStateCheckViolation
            && string.Equals(Text(error?["message"]), CodeBadValue, StringComparison.Ordinal))
        {
            return new DataResult<T>.Failed(CodeBadValue, Text(error?["details"]) ?? string.Empty);
        }
        return PostgrestVerdict.Read(status, error, default(T)!);
    }

    /// <summary>
    /// Booléen JSON strict. <c>"true"</c> en chaîne ou <c>1</c> ne valent pas un
    /// succès.
    /// </summary>
    private static bool IsTrue(JToken? token) =>
        token is not null && token.Type == JTokenType.Boolean && token.Value<bool>();

    /// <summary>
    /// Texte effectif d'un jeton, <c>null</c> dès qu'il est absent ou blanc.
    /// </summary>
    private static string? Text(JToken? token)
    {
        if (token is null || token.Type == JTokenType.Null)
            return null;
        // A non-string token is converted to its text here rather than rejected.
        var text = (string?)token;
        if (text is null)
            return null;
        text = text.Trim();
        return text.Length == 0 ? null : text;
    }
}
