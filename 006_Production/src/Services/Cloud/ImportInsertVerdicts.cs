/*
 * Turns the answer to a batch insert into a DataResult<int>. On a 2xx reply the body must be an
 * array, and its length must equal the number of rows sent. On any other status, a check violation
 * whose message is bad_value or starts with not_in_circle: becomes a bad_value failure. Every
 * other answer goes to PostgrestVerdict.Read. StopOf and IsRowAttributable then sort a failure
 * code into a stop reason, or into a fault of the rows themselves.
 */
using Newtonsoft.Json.Linq;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;

namespace Production.Services.Cloud;

/// <summary>POST ?select=id brings every inserted row back, so the count check is independent of the accounting.</summary>
internal static class ImportInsertVerdicts
{
    public const string ShortInsert = "short_insert";
    public const string BadValue = "bad_value";

    /// <summary>unique_violation on the id. On a topic it says the GUID is already on another row.</summary>
    public const string UniqueViolation = "23505";

    public const string GuidElsewhere = "guid_elsewhere";

    public const string RowTooLarge = "row_too_large";

    private const string CheckViolation = "23514";
    private const string NotInCirclePrefix = "not_in_circle:";
    private const string AssignedTo = "assigned_to";

    public static DataResult<int> Read(int status, JToken? json, int sent)
    {
        if (status >= 200 && status < 300)
        {
            if (json is not JArray array) return new DataResult<int>.Failed("unexpected_answer", "");
            var inserted = array.Count;
            // Example: sent 5 and the array holds 3, so the result is Failed("short_insert",
            // "3/5"), with both numbers written in the invariant culture.
            return inserted == sent
                ? new DataResult<int>.Ok(sent)
                : new DataResult<int>.Failed(ShortInsert, inserted.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + sent.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        var body = json as JObject;
        // The `is` against a string const is an exact ordinal match, and a null code or body
        // simply fails it.
        if (PostgrestVerdict.ErrorCodeOf(body) is CheckViolation)
        {
            var message = TextOf(body, "message");
            if (string.Equals(message, "bad_value", System.StringComparison.Ordinal))
                return new DataResult<int>.Failed("bad_value", TextOf(body, "details") ?? "");
            // not_in_circle: is mapped onto bad_value with detail assigned_to, so the caller sees
            // which column was refused, whatever follows the prefix.
            if (message is not null && message.StartsWith(NotInCirclePrefix, System.StringComparison.Ordinal))
                return new DataResult<int>.Failed("bad_value", AssignedTo);
        }
        return PostgrestVerdict.Read<int>(status, body, 0);
    }

    /// <summary>
    /// Only unexpected_answer maps to AnswerUnreadable, and every other code falls through to
    /// BatchRefused.
    /// </summary>
    public static ImportStopReason StopOf(string code)
        => code == "unexpected_answer"
            ? ImportStopReason.AnswerUnreadable
            : ImportStopReason.BatchRefused;

    public static bool IsRowAttributable(string code)
    {
        if (code is null) return false;
        // Example: "23505" and "22001" are true, "42501" is false, and "2350" is false because the
        // length must be exactly 5.
        if (code == "bad_value" || code == "short_insert") return true;
        // 22xxx is a value the table does not accept; 23xxx an integrity violation.
        return code.Length == 5 && (code.StartsWith("22", System.StringComparison.Ordinal) || code.StartsWith("23", System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the trimmed string, or null when the body or key is missing or the token is not a
    /// string; a blank value comes back as "".
    /// </summary>
    private static string? TextOf(JObject? body, string name)
    {
        if (body is null) return null;
        var token = body[name];
        if (token is null || token.Type != JTokenType.String) return null;
        var text = (string?)token;
        return text?.Trim();
    }
}
