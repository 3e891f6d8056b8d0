using System;
using System.Collections.Generic;
using System.Text;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// The lengths texts of an import are cut to before they are shown or kept, and the cutting
/// itself.
/// </summary>
public static class ImportTextLimits
{
    /// <summary>
    /// What a title or name on a page is cut to.
    /// </summary>
    public const int Title = 500;

    /// <summary>
    /// What a shown status or priority name is cut to.
    /// </summary>
    public const int Label = 200;

    /// <summary>
    /// What a long text an import keeps and never shows whole is cut to.
    /// </summary>
    public const int LongText = 100_000;

    /// <summary>
    /// What one name from a user list is cut to.
    /// </summary>
    public const int ListedName = 80;

    /// <summary>
    /// What one value is cut to before it is shown as the argument of a message line.
    /// </summary>
    public const int LineArgument = 300;

    public const string Ellipsis = "…";

    /// <summary>
    /// A text cut to <paramref name="max"/> characters, never inside a surrogate pair, and
    /// whether it was cut.
    /// </summary>
    public static string Cut(string text, int max, out bool cut)
    {
        cut = false;
        // Null and texts within the limit come back unchanged with cut false.
        if (text is null || text.Length <= max)
        {
            return text;
        }

        cut = true;
        // A negative max cuts to the empty string rather than throwing.
        var n = max < 0 ? 0 : max;
        // If the last kept char is a high surrogate, it is dropped with its pair. Example: max 3
        // on "ab😀c" keeps "ab", not half an emoji.
        if (n > 0 && char.IsHighSurrogate(text[n - 1]))
        {
            n--;
        }

        return text[..n];
    }

    /// <summary>
    /// The bounded form of a value quoted on a page: cut to <paramref name="max"/> characters,
    /// with the ellipsis added whenever it was cut; null reads as empty.
    /// </summary>
    public static string Shown(string text, int max)
    {
        var shown = Cut(text, max, out var cut) ?? "";
        // The ellipsis comes on top of max, so a shown text can be one char longer than the limit.
        return cut ? shown + Ellipsis : shown;
    }
}

/// <summary>
/// The study's table over the report's word list. A label is compacted the
/// same deterministic way the core's import uses — lower case, accents, whitespace and the
/// marks _ - . / ' ’ stripped, compared ordinally — so 'In review' and 'in-review' name the
/// same status.
/// </summary>
public static class ImportSynonyms
{
    public static string CategoryOf(string label)
    {
        var key = LabelCompaction.Compact(label);
        // A label that compacts to nothing never matches, so blank or punctuation-only text names
        // no category.
        return key.Length > 0 && Status.TryGetValue(key, out var category) ? category : null;
    }

    public static int? RankOf(string label)
    {
        var key = LabelCompaction.Compact(label);
        return key.Length > 0 && Priority.TryGetValue(key, out var rank) ? rank : null;
    }

    private static Dictionary<string, T> Build<T>((T, string[])[] groups)
    {
        var map = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var (value, labels) in groups)
        {
            foreach (var label in labels)
            {
                // Duplicates throw while the static tables are built, so a doubled label fails on
                // first use of the type rather than silently picking one value.
                if (map.ContainsKey(label))
                {
                    // Reaching this means the table itself lists one label under two values.
                    throw new InvalidOperationException("Synonym listed twice: " + label);
                }

                map[label] = value;
            }
        }

        return map;
    }

    // The report's word list.
    private static readonly Dictionary<string, string> Status = Build<string>(new (string, string[])[]
    {
        ("open", new[] { "active", "open", "opened", "new", "reopened", "assigned", "todo",
            "unresolved", "ouvert", "ouverte", "nouveau", "nouvelle", "afaire", "atraiter", "actif", "rouvert",
            "rouverte", "reouvert", "reouverte", "nonresolu", "nonresolue", "assigne", "assignee", "offen",
            "neu", "aktiv", "wiedergeoffnet", "wiedereroffnet", "zugewiesen", "ungelost", "zuerledigen" }),
        ("in_progress", new[] { "inprogress", "ongoing", "wip", "inreview", "underreview", "started",
            "encours", "encoursdetraitement", "enrevue", "enverification", "demarre", "demarree",
            "inbearbeitung", "inarbeit", "inprufung", "laufend", "begonnen" }),
        ("solved", new[] { "resolved", "solved", "done", "fixed", "completed", "resolu", "resolue",
            "corrige", "corrigee", "traite", "traitee", "termine", "terminee", "fait", "faite", "gelost",
            "erledigt", "behoben", "fertig" }),
        ("closed", new[] { "closed", "ferme", "fermee", "clos", "close", "cloture", "cloturee",
            "geschlossen", "abgeschlossen" }),
    });

    /// <summary>
    /// Rank 1 is the most urgent and 4 the least.
    /// </summary>
    private static readonly Dictionary<string, int> Priority = Build<int>(new (int, string[])[]
    {
        (1, new[] { "critical", "blocker", "blocking", "urgent", "veryhigh", "highest", "showstopper",
            "critique", "bloquant", "bloquante", "urgente", "treshaute", "treseleve", "treselevee",
            "kritisch", "dringend", "sehrhoch" }),
        (2, new[] { "high", "major", "important", "haute", "haut", "eleve", "elevee", "majeur",
            "majeure", "importante", "hoch", "wichtig" }),
        (3, new[] { "normal", "medium", "moderate", "standard", "average", "normale", "moyen", "moyenne",
            "modere", "moderee", "mittel" }),
        (4, new[] { "low", "minor", "trivial", "lowest", "verylow", "basse", "bas", "faible", "mineur",
            "mineure", "tresbasse", "niedrig", "gering", "unwichtig", "sehrniedrig" }),
    });
}

/// <summary>
/// How a status or priority name is read to decide whether it already names something:
/// trimmed and lower case, ß written as ss, accents removed, and whitespace plus the marks
/// underscore, hyphen, point, slash and apostrophe taken out — so "Closed." and "CLOSED"
/// compact alike.
/// </summary>
public static class LabelCompaction
{
    public static string Compact(string label)
    {
        if (label is null)
        {
            return "";
        }

        // Lower case before the accents are folded.
        var lower = label.Trim().ToLowerInvariant().Replace("ß", "ss");

        // A text that cannot be normalised stands as it was written.
        string decomposed;
        try
        {
            // FormD splits accented letters into base letter plus mark, so the marks can be
            // dropped below: "Fermé" becomes "ferme".
            decomposed = lower.Normalize(System.Text.NormalizationForm.FormD);
        }
        catch (ArgumentException)
        {
            decomposed = lower;
        }

        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark
                || char.IsWhiteSpace(ch)
                || ch == '_' || ch == '-' || ch == '.' || ch == '/' || ch == '\'' || ch == '’')
            {
                continue;
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }
}
