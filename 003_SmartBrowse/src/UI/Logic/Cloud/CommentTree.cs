using System;
using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Úpravy dvouúrovňového stromu komentářů (kořeny a jejich odpovědi) bez UI.
/// </summary>
public static class CommentTree
{
    /// <summary>Kořen, jehož <c>Id</c> nebo některá z <c>Replies</c> má dané id.</summary>
    public static CloudComment? FindRoot(List<CloudComment>? roots, string? commentId)
    {
        if (roots is null || string.IsNullOrEmpty(commentId)) return null;
        foreach (CloudComment r in roots)
        {
            // The search looks only one level deep, which matches the two-level tree that
            // InsertNew keeps.
            if (r.Id == commentId) return r;
            if (r.Replies.Any(c => c.Id == commentId)) return r;
        }
        return null;
    }

    /// <summary>
    /// Promítne smazání komentáře do stromu.
    /// </summary>
    public static void ApplyDeletion(List<CloudComment>? roots, string? commentId)
    {
        if (roots is null || string.IsNullOrEmpty(commentId)) return;
        for (int ri = 0; ri < roots.Count; ri++)
        {
            CloudComment root = roots[ri];
            if (root.Id == commentId)
            {
                // A root with replies is only blanked and marked Deleted, so CountVisible stops
                // counting it while its replies stay under it.
                if (root.Replies.Count > 0)
                {
                    // Kořen s odpověďmi zůstane jako smazaný a vyprázdněný,
                    // aby odpovědi měly kam patřit.
                    root.Deleted = true;
                    root.Body = string.Empty;
                    root.UserId = string.Empty;
                    root.TestedRevitVersion = string.Empty;
                    root.HelpfulCount = 0;
                    root.IFoundHelpful = false;
                    root.IsMine = false;
                }
                else
                {
                    // Kořen bez odpovědí se odebere celý.
                    roots.RemoveAt(ri);
                }
                // Ids are assumed unique, so the loop stops at the first match.
                return;
            }
            int ci = root.Replies.FindIndex(c => c.Id == commentId);
            if (ci >= 0)
            {
                root.Replies.RemoveAt(ci);
                // Deleting the last reply of a blanked root removes the root too, so no empty
                // deleted placeholder is left behind.
                if (root.Deleted && root.Replies.Count == 0) roots.RemoveAt(ri);
                return;
            }
        }
    }

    /// <summary>
    /// Nový kořenový komentář jde na začátek; odpověď se připojí ke kořeni
    /// vlákna, do kterého patří.
    /// </summary>
    public static void InsertNew(List<CloudComment>? roots, CloudComment? comment)
    {
        if (roots is null || comment is null) return;
        if (string.IsNullOrEmpty(comment.ParentId))
        {
            // New root comments go to the top, so the list is expected newest first.
            roots.Insert(0, comment);
            return;
        }
        CloudComment? parent = FindRoot(roots, comment.ParentId);
        // A reply whose parent is not loaded is dropped silently. It appears after the next
        // reload.
        if (parent is null) return; // nadřazený komentář není načten
        // ParentId is rewritten to the root's id so the tree never gets deeper than two levels.
        comment.ParentId = parent.Id; // odpověď na odpověď patří ke kořeni
        parent.Replies.Add(comment);
    }

    /// <summary>Počet nesmazaných komentářů včetně odpovědí.</summary>
    public static int CountVisible(IEnumerable<CloudComment>? roots)
    {
        return (roots ?? Enumerable.Empty<CloudComment>()).Sum(r =>
            (r.Deleted ? 0 : 1) + r.Replies.Count(c => !c.Deleted));
    }
}
