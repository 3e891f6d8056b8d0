/*
 * Maps an organisation's own status and priority keys to and from the four BCF statuses and
 * priorities, and decides what a change of signed-in account does to loaded state. Status keys map
 * through their definition's category string, and priority keys through a numeric rank folded onto
 * four priorities. A reverse lookup returns the first definition in SortOrder that maps back, so
 * several keys can share one status or priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Production.Models;

namespace Production.Services.Data;

/// <summary>Per-organisation status keys against the four BCF statuses, through each key's category.</summary>
public static class BcfStatusMapping
{
    public static BcfTopicStatus? FromKey(string? key, IReadOnlyList<BcfStatusDefinition>? definitions)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // Keys are matched ordinally, so case matters. An unknown key, or one whose category is
        // not one of the four names, yields null.
        var category = definitions?.FirstOrDefault(d => d != null && string.Equals(d.Key, key, StringComparison.Ordinal))?.Category;
        return category switch
        {
            "open" => BcfTopicStatus.Open,
            "in_progress" => BcfTopicStatus.InProgress,
            "solved" => BcfTopicStatus.Solved,
            "closed" => BcfTopicStatus.Closed,
            _ => null,
        };
    }

    /// <summary>The first key (in the organisation's order) whose category is the status; null when none is.</summary>
    public static string? ToKey(BcfTopicStatus status, IReadOnlyList<BcfStatusDefinition>? definitions) =>
        definitions?.Where(d => d != null).OrderBy(d => d.SortOrder)
            .FirstOrDefault(d => FromKey(d.Key, definitions) == status)?.Key;
}

/// <summary>Per-organisation priority keys against the four BCF priorities, through each key's rank (1 = most urgent).</summary>
public static class BcfPriorityRank
{
    public static int ToRank(BcfPriority priority) => priority switch
    {
        BcfPriority.Critical => 1,
        BcfPriority.Major => 2,
        BcfPriority.Minor => 4,
        _ => 3,
    };

    /// <summary>
    /// Ranks below 1 clamp to Critical and ranks above 3 fall to Minor: rank 0 gives Critical and
    /// rank 7 gives Minor. ToRank followed by ToPriority always round-trips, but ToPriority
    /// followed by ToRank need not.
    /// </summary>
    public static BcfPriority ToPriority(int rank) => rank switch
    {
        <= 1 => BcfPriority.Critical,
        2 => BcfPriority.Major,
        3 => BcfPriority.Normal,
        _ => BcfPriority.Minor,
    };

    public static BcfPriority? FromKey(string? key, IReadOnlyList<BcfPriorityDefinition>? definitions)
    {
        if (string.IsNullOrEmpty(key)) return null;
        var definition = definitions?.FirstOrDefault(d => d != null && string.Equals(d.Key, key, StringComparison.Ordinal));
        return definition == null ? null : ToPriority(definition.Rank);
    }

    /// <summary>
    /// Definitions are compared through ToPriority. If ranks 5 and 4 both fold to Minor, the one
    /// with the lower SortOrder wins.
    /// </summary>
    public static string? ToKey(BcfPriority priority, IReadOnlyList<BcfPriorityDefinition>? definitions) =>
        definitions?.Where(d => d != null).OrderBy(d => d.SortOrder)
            .FirstOrDefault(d => ToPriority(d.Rank) == priority)?.Key;
}

public enum AccountChangeAction { Nothing, Purge, PurgeAndReload }

/// <summary>What a change of signed-in account means for the window's loaded state.</summary>
public static class AccountChangeDecision
{
    /// <summary>
    /// Null, surrounding blanks and case are ignored, so " ABC " and "abc" count as the same
    /// account.
    /// </summary>
    public static string Normalise(string? userId) => (userId ?? string.Empty).Trim().ToLowerInvariant();

    public static AccountChangeAction Decide(string? applied, string? current)
    {
        string a = Normalise(applied), c = Normalise(current);
        if (a == c) return AccountChangeAction.Nothing;
        // Signing out, where the current id is empty, only purges. Switching to another account
        // purges and then reloads.
        return c.Length == 0 ? AccountChangeAction.Purge : AccountChangeAction.PurgeAndReload;
    }
}
