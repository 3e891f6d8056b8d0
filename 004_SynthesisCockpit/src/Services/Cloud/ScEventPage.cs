using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// One page of the org event feed. <see cref="Actors"/> is keyed by USER id → display name.
/// Pagination is cursor-based: <see cref="HasMore"/> is true while there are more pages.
/// </summary>
internal sealed class ScEventPage
{
    public List<ScEvent> Events { get; } = new();
    /// <summary>
    /// Lookups ignore case, so "ABC" and "abc" resolve to the same actor.
    /// </summary>
    public Dictionary<string, string> Actors { get; } = new(StringComparer.OrdinalIgnoreCase); // userId → name
    public string? NextCursor { get; set; }
    public bool HasMore { get; set; }
}

/// <summary>
/// Site-check list: every on-site check, a name resolver for the field workers, and a flag
/// telling the caller the list hit its server-side cap.
/// </summary>
internal sealed class ScSiteCheckList
{
    public List<ScSiteCheck> Checks { get; } = new();
    public Dictionary<string, string> Actors { get; } = new(StringComparer.OrdinalIgnoreCase); // userId → name
    public bool Truncated { get; set; }
}

/// <summary>
/// Signed photo URLs per original storage KEY, plus the keys the server declined to sign.
/// </summary>
internal sealed class ScPhotoUrls
{
    /// <summary>
    /// Keys compare ordinally here, unlike the actor maps, so storage keys differing only in case
    /// stay distinct.
    /// </summary>
    public Dictionary<string, string> Urls { get; } = new(StringComparer.Ordinal);    // storageKey → signed url
    public List<string> Refused { get; } = new();
}

/// <summary>A user's display name and optional avatar URL.</summary>
public sealed class ScActor
{
    public string Name { get; set; } = "";
    public string? AvatarUrl { get; set; }
}

/// <summary>
/// JSON → DTO parsers for those responses: fail-safe on missing/null members
/// and case-insensitive actor-map assembly.
/// </summary>
internal static class ScJson
{
    /// <summary>
    /// The <c>actors</c> map of a site-check read: <c>{ userId: { displayName, avatarUrl } }</c>.
    /// Fail-safe: non-object input is ignored, and a malformed/absent avatar leaves that user's
    /// avatar null instead of dropping the row.
    /// </summary>
    public static void ParseActorInfos(JToken? actors, IDictionary<string, ScActor> into)
    {
        // Anything but a JSON object, or a null target, leaves the target untouched.
        if (actors is not JObject obj || into == null) return;
        foreach (var prop in obj.Properties())
        {
            string? name = null;
            string? avatar = null;
            if (prop.Value is JObject o)
            {
                // A non-string displayName leaves the name null, which drops the user at the final
                // check.
                if (o["displayName"] is JToken dn && dn.Type == JTokenType.String) name = (string?)dn;
                if (o["avatarUrl"] is JToken av && av.Type == JTokenType.String
                    && !string.IsNullOrWhiteSpace((string?)av)) avatar = (string?)av;
            }
            else if (prop.Value.Type == JTokenType.String) name = (string?)prop.Value; // tolerate a flat name
            // Users with a blank name are never written; a later duplicate key overwrites an
            // earlier one.
            if (!string.IsNullOrWhiteSpace(name)) into[prop.Name] = new ScActor { Name = name!, AvatarUrl = avatar };
        }
    }

    /// <summary>
    /// Copies a response's <c>actors</c> object into the destination dict, keyed by userId.
    /// Handles both shapes the API uses: a flat <c>{ userId: "Name" }</c> and the
    /// enriched <c>{ userId: { displayName, avatarUrl } }</c>. Fail-safe on non-object input.
    /// </summary>
    public static void ParseActors(JToken? actors, IDictionary<string, string> into)
    {
        if (actors is not JObject obj || into == null) return;
        foreach (var prop in obj.Properties())
        {
            string? name = null;
            if (prop.Value is JObject o)
            {
                if (o["displayName"] is JToken dn && dn.Type == JTokenType.String)
                    name = (string?)dn;
            }
            else if (prop.Value.Type == JTokenType.String)
            {
                name = (string?)prop.Value;
            }
            // A blank or missing name leaves any existing entry for that id unchanged.
            if (!string.IsNullOrWhiteSpace(name))
                into[prop.Name] = name!;
        }
    }

    public static ScEventPage ParseEventPage(JObject j)
    {
        var page = new ScEventPage();
        if (j == null) return page;
        // Missing or non-array "events" is read as an empty page; items ScEvent.From rejects are
        // dropped.
        foreach (var tok in j["events"] as JArray ?? new JArray())
            if (ScEvent.From(tok as JObject) is ScEvent e) page.Events.Add(e);
        ParseActors(j["actors"], page.Actors);
        var cur = j["nextCursor"];
        // A non-string cursor such as a number is ignored rather than converted.
        page.NextCursor = cur != null && cur.Type == JTokenType.String ? (string?)cur : null;
        var hm = j["hasMore"];
        // Fail-safe: an absent hasMore means "a cursor was returned → another page may exist".
        var hasMoreFlag = hm != null && hm.Type == JTokenType.Boolean ? (bool)hm : !string.IsNullOrEmpty(page.NextCursor);
        // HasMore is forced false without a cursor, even when the server says true, so a caller
        // cannot loop with nothing to send.
        page.HasMore = hasMoreFlag && !string.IsNullOrEmpty(page.NextCursor);
        return page;
    }

    public static ScSiteCheckList ParseSiteCheckList(JObject j)
    {
        var list = new ScSiteCheckList();
        if (j == null) return list;
        foreach (var tok in j["checks"] as JArray ?? new JArray())
            if (ScSiteCheck.From(tok as JObject) is ScSiteCheck c) list.Checks.Add(c);
        ParseActors(j["actors"], list.Actors);
        var tr = j["truncated"];
        // Only a real JSON true sets Truncated; a string "true" or absence reads as not truncated.
        list.Truncated = tr != null && tr.Type == JTokenType.Boolean && (bool)tr;
        return list;
    }

    public static ScPhotoUrls ParsePhotoUrls(JObject j)
    {
        var res = new ScPhotoUrls();
        if (j == null) return res;
        if (j["urls"] is JObject urls)
            foreach (var prop in urls.Properties())
                if (prop.Value.Type == JTokenType.String && !string.IsNullOrEmpty((string?)prop.Value))
                    res.Urls[prop.Name] = (string?)prop.Value!;
        if (j["refused"] is JArray refused)
            foreach (var tok in refused)
                if (tok.Type == JTokenType.String) res.Refused.Add((string?)tok!);
        return res;
    }
}
