namespace Production.Services.Cloud;

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Production.Services.Data;

/// <summary>
/// Schéma d'erreur PostgREST vers <see cref="DataResult{T}"/>. Fonctions pures sur des
/// valeurs déjà lues — le statut, le corps et la valeur produite — sans HTTP ni
/// <see cref="System.Net.Http.HttpResponseMessage"/>, donc testables sans réseau.
/// </summary>
internal static class PostgrestVerdict
{
    /// <summary>
    /// Verdict d'une lecture. Un échec de transport du client (statut 0) est HORS
    /// LIGNE — protéger ce cas ici, une fois, garantit qu'aucun appelant ne le confond
    /// jamais avec un diagnostic Supabase. Le 5xx sans code applicatif reste un échec
    /// générique distinct.
    /// </summary>
    public static DataResult<T> Read<T>(int status, JObject? body, T value)
    {
        // Code and detail are read before the status checks so that both transport and HTTP
        // branches can use them.
        var code = ErrorCodeOf(body);
        var detail = DetailOf(body) ?? string.Empty;
        // Status 0 is tested first, so a transport failure is reported as offline whatever the
        // body holds.
        if (status == 0) return new DataResult<T>.Offline();
        // A 5xx without an application code is a generic failure; a 5xx that carries a code falls
        // through to the code checks below.
        if (status >= 500 && code is null) return new DataResult<T>.Failed("http_" + status, detail);
        // 401 counts as offline, treating an expired session like a lost connection so that stale
        // data can be served.
        if (status == 401) return new DataResult<T>.Offline();

        // Either the PostgreSQL permission code or the HTTP status alone is enough; when there is
        // no code, the status text "403" is used instead.
        if (code == "42501" || status == 403) return new DataResult<T>.Forbidden(code ?? "403");
        if (code == "PGRST116" || status == 404) return new DataResult<T>.NotFound();
        // Any other server code wins over a 2xx status, so an error body never turns into Ok.
        if (code is not null) return new DataResult<T>.Failed(code, detail);
        if (status is >= 200 and < 300) return new DataResult<T>.Ok(value);
        return new DataResult<T>.Failed("http_" + status, detail);
    }

    /// <summary>
    /// <c>code</c>, et <c>error</c> à défaut — Supabase GoTrue n'emploie pas
    /// <c>code</c> mais un champ <c>error</c> texte. Un champ nul ou une chaîne
    /// vide ne sont pas des signaux : on les ignore plutôt que de rendre un code menteur.
    /// </summary>
    public static string? ErrorCodeOf(JObject? body)
    {
        if (body is null) return null;
        // "code" is preferred; "error" is read only when "code" is missing, null or blank.
        return Text(body["code"]) ?? Text(body["error"]);
    }

    /// <summary>
    /// Diagnostic lisible d'une erreur PostgREST : <c>message</c>, à défaut
    /// <c>details</c>, puis <c>hint</c>. <c>null</c> si aucun de ces champs n'est
    /// exploitable.
    /// </summary>
    public static string? DetailOf(JObject? body)
    {
        if (body is null) return null;
        return Text(body["message"]) ?? Text(body["details"]) ?? Text(body["hint"]);
    }

    private static string? Text(JToken? token)
    {
        if (token is null || token.Type == JTokenType.Null) return null;
        // A non-string token such as a number is converted to its string form, so a numeric code
        // still comes back as text.
        var s = (string?)token;
        if (s is null) return null;
        s = s.Trim();
        return s.Length == 0 ? null : s;
    }

    /// <summary>Verdict d'une lecture depuis une exception typée ; sans exception, un échec générique.</summary>
    public static DataResult<T> FromReadFailure<T>(SupabaseReadException ex) => ex?.Kind switch
    {
        SupabaseReadExceptionKind.Offline => new DataResult<T>.Offline(),
        SupabaseReadExceptionKind.Forbidden => new DataResult<T>.Forbidden(ex!.ServerCode ?? "403"),
        SupabaseReadExceptionKind.NotFound => new DataResult<T>.NotFound(),
        _ => new DataResult<T>.Failed(ex?.ServerCode ?? "read_failed", ex?.Message ?? string.Empty),
    };

    /// <summary>
    /// Lignes d'une API lue en <see cref="IReadOnlyList{JObject}"/>. Un statut non 2xx
    /// ou un corps d'erreur PostgREST LANCE au lieu de rendre un succès faux. Un succès
    /// dont la charge n'est pas un tableau rend une liste vide.
    /// </summary>
    public static IReadOnlyList<JObject> RowsOrThrow(int status, JToken? json, string what)
    {
        var obj = json as JObject;
        // Only a JObject body can carry an error code; an array body is passed as null and judged
        // on the status alone.
        var verdict = Read<Unit>(status, obj, Unit.Value);
        if (verdict is DataResult<Unit>.Ok)
            return json is JArray arr ? arr.OfType<JObject>().ToList() : [];
        throw ExceptionFor(verdict, what);
    }

    /// <summary>
    /// Charge objet d'une API lue en mutation (créé ou renvoyé). Un corps vide, une
    /// charge qui n'est pas un objet et un statut non 2xx lancent : l'appelant ne doit
    /// jamais affirmer une insertion aboutie sur une valeur qui n'existe pas.
    /// </summary>
    public static JObject ObjectOrThrow(int status, JToken? json, string what)
    {
        // Success needs both a 2xx status and an object body; a 2xx with an array, null or scalar
        // payload still throws.
        if (status is >= 200 and < 300 && json is JObject body) return body;
        var verdict = Read<Unit>(status, json as JObject, Unit.Value);
        throw (status is >= 200 and < 300)
            ? new SupabaseReadException(SupabaseReadExceptionKind.Failed,
                what + ": réponse vide ou mal formée")
            : ExceptionFor(verdict, what);
    }

    /// <summary>
    /// Maps each verdict back to an exception kind so that FromReadFailure can rebuild the same
    /// verdict on the other side.
    /// </summary>
    private static SupabaseReadException ExceptionFor(DataResult<Unit> verdict, string what) => verdict switch
    {
        DataResult<Unit>.Offline => new SupabaseReadException(
            SupabaseReadExceptionKind.Offline, what + ": hors ligne ou session expirée"),
        DataResult<Unit>.Forbidden f => new SupabaseReadException(
            SupabaseReadExceptionKind.Forbidden, what + ": accès refusé (" + f.Code + ")", f.Code),
        DataResult<Unit>.NotFound => new SupabaseReadException(
            SupabaseReadExceptionKind.NotFound, what + ": introuvable"),
        DataResult<Unit>.Failed f => new SupabaseReadException(
            SupabaseReadExceptionKind.Failed, what + ": " + f.Code + " — " + f.Detail, f.Code),
        _ => new SupabaseReadException(SupabaseReadExceptionKind.Failed, what + ": échec inattendu"),
    };
}
