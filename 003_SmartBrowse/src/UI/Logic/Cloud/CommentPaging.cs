using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Výsledek jednoho kroku dotažení komentářů.</summary>
public sealed class CommentFetchResult
{
    /// <summary>
    /// False = načtení selhalo.
    /// </summary>
    public bool Ok { get; set; }

    /// <summary>Požadavek byl mezitím nahrazen: výsledek se nepoužije.</summary>
    public bool Superseded { get; set; }

    /// <summary>Vyčerpán strop prázdných stránek za sebou.</summary>
    public bool GaveUp { get; set; }

    /// <summary>Kurzor se neposunul (prázdný nebo stejný) — stránkování končí.</summary>
    public bool CursorStalled { get; set; }

    /// <summary>Existuje další stránka.</summary>
    public bool HasMore { get; set; }

    public string ErrorCode { get; set; } = string.Empty;

    /// <summary>Komentáře načtené v tomto kroku.</summary>
    public List<CloudComment> Items { get; } = new List<CloudComment>();

    /// <summary>Údaje o autorech z tohoto kroku.</summary>
    public Dictionary<string, ActorInfo> Actors { get; } = new Dictionary<string, ActorInfo>(StringComparer.Ordinal);

    /// <summary>
    /// Kurzor pro další stránku.
    /// </summary>
    public string NextCursor { get; set; } = string.Empty;
}

/// <summary>
/// Dotažení další stránky komentářů; prázdné stránky se přeskakují až do stropu.
/// </summary>
public static class CommentPaging
{
    public const int DefaultMaxEmptyPages = 5;

    /// <summary>
    /// Volá fetch(cursor), dokud nepřijde stránka s komentáři, stránkování
    /// neskončí, nedojde k chybě, požadavek není nahrazen
    /// (<paramref name="superseded"/>) nebo se nevyčerpá strop prázdných stránek.
    /// </summary>
    public static async Task<CommentFetchResult> FetchNextAsync(Func<string, Task<CloudResult<CommentPage>>> fetch, string cursor, Func<bool>? superseded, int maxEmptyPages = DefaultMaxEmptyPages)
    {
        // HasMore starts true so that a null fetch or a superseded request does not read as the
        // end of the thread.
        var result = new CommentFetchResult { NextCursor = cursor ?? string.Empty, HasMore = true };
        if (fetch is null) return result;
        string current = cursor ?? string.Empty;
        int emptyPages = 0;
        while (true)
        {
            var res = await fetch(current).ConfigureAwait(true);
            // Checked after every await, before the response is used, so a result meant for an
            // older request is never merged in.
            if (superseded is not null && superseded()) { result.Superseded = true; return result; }
            if (res is null || !res.Ok || res.Value is null)
            {
                result.Ok = false;
                // A null result is reported as "network", and an Ok result with no value as
                // "bad_response".
                result.ErrorCode = res is null ? "network" : (res.Ok ? "bad_response" : res.ErrorCode);
                result.NextCursor = current; // další pokus začne na stejném místě
                result.HasMore = true;
                return result;
            }
            var page = res.Value;
            // Later pages overwrite actor entries that share a key.
            foreach (var kv in page.Actors) result.Actors[kv.Key] = kv.Value;
            result.Items.AddRange(page.Items);
            string nextCur = page.NextCursor ?? string.Empty;
            result.Ok = true;
            result.NextCursor = nextCur;
            result.HasMore = page.HasMore;
            // The server's end of paging wins even if the cursor also changed.
            if (!page.HasMore)
            {
                return result;
            }
            // An empty or repeated cursor would loop forever on the same page, so paging stops.
            if (nextCur.Length == 0 || string.Equals(nextCur, current, StringComparison.Ordinal))
            {
                result.HasMore = false; // kurzor se neposunul = konec
                result.CursorStalled = true;
                return result;
            }
            // Returns after the first non-empty page. Empty pages only make the loop continue.
            if (result.Items.Count > 0) return result;
            emptyPages++;
            // A limit of 0 or less is treated as 1, so at least one fetch happens and the loop
            // always ends.
            if (emptyPages >= Math.Max(1, maxEmptyPages))
            {
                // Strop prázdných stránek za sebou vyčerpán.
                result.GaveUp = true;
                return result;
            }
            current = nextCur;
        }
    }
}
