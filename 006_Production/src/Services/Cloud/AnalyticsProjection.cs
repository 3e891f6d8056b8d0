using Production.Models;
using Production.Services.Data;
using Serilog;

namespace Production.Services.Cloud;

/// <summary>
/// Projette les agrégats serveur en view-models de composition : ordonnancement stable,
/// libellés résolus via les définitions de statut et de priorité, fractions normalisées par
/// leur total ou leur maximum. Calcul pur.
/// </summary>
internal static class AnalyticsProjection
{
    /// <summary>
    /// Valeur des topics non répondus : le slot numéroté s'il est présent, sinon le repli
    /// <paramref name="stale"/>.
    /// </summary>
    public static int NoReplyOrStale(int? noReply, int stale) => noReply ?? stale;

    /// <summary>Les quatre statuts canoniques — ordre stable, projection locale du slot statuts.</summary>
    public static StatusCount[] BuildStatusMix(
        IReadOnlyList<AnalyticsCount>? raw,
        IReadOnlyList<BcfStatusDefinition>? statusDefs)
    {
        // All four statuses are seeded at zero so the indexer below never throws and every
        // canonical status appears even when the server omits it.
        var byStatus = new Dictionary<BcfTopicStatus, int>
        {
            [BcfTopicStatus.Open] = 0,
            [BcfTopicStatus.InProgress] = 0,
            [BcfTopicStatus.Solved] = 0,
            [BcfTopicStatus.Closed] = 0,
        };
        // A null list counts as empty: four rows at zero with Percent and Fraction zero.
        foreach (var c in raw ?? [])
        {
            // Keys that resolve to no canonical status are dropped and do not count toward the
            // total, so the four fractions still sum to 1.
            if (BcfStatusMapping.FromKey(c.Key, statusDefs) is { } status) byStatus[status] += c.Count;
        }

        // The total covers only recognised statuses; with 3 open and 1 closed, Open gets fraction
        // 0.75.
        var total = byStatus.Values.Sum();
        return
        [
            .. new[]
            {
                BcfTopicStatus.Open, BcfTopicStatus.InProgress,
                BcfTopicStatus.Solved, BcfTopicStatus.Closed,
            }.Select(s => new StatusCount
            {
                Status = s,
                Count = byStatus[s],
                Percent = total == 0 ? 0 : AnalyticsMath.Percent(byStatus[s] / (double)total),
                Fraction = total == 0 ? 0d : byStatus[s] / (double)total,
            }),
        ];
    }

    /// <summary>Les quatre priorités canoniques — ordre stable, fraction sur la plus haute.</summary>
    public static PriorityCount[] BuildPriorityMix(
        IReadOnlyList<AnalyticsCount>? raw,
        IReadOnlyList<BcfPriorityDefinition>? priorityDefs)
    {
        // Seeding all four priorities keeps Max() below defined on an empty or null input, where
        // it yields 0.
        var byPriority = new Dictionary<BcfPriority, int>
        {
            [BcfPriority.Critical] = 0,
            [BcfPriority.Major] = 0,
            [BcfPriority.Normal] = 0,
            [BcfPriority.Minor] = 0,
        };
        foreach (var c in raw ?? [])
        {
            // Unresolvable priority keys are ignored rather than raising.
            if (BcfPriorityRank.FromKey(c.Key, priorityDefs) is { } priority) byPriority[priority] += c.Count;
        }

        // Fractions are relative to the largest priority, not the total: counts 2, 4, 0, 1 give
        // 0.5, 1, 0, 0.25.
        var max = byPriority.Values.Max();
        return
        [
            .. new[] { BcfPriority.Critical, BcfPriority.Major, BcfPriority.Normal, BcfPriority.Minor }
                .Select(p => new PriorityCount
                {
                    Priority = p,
                    Count = byPriority[p],
                    Fraction = AnalyticsMath.FractionOfMax(byPriority[p], max),
                }),
        ];
    }

    /// <summary>Les tranches d'âge dans l'ordre du serveur — clé i18n et brosse résolues par libellé.</summary>
    public static AgeBucket[] BuildAgeBuckets(IReadOnlyList<AnalyticsBucket>? raw)
    {
        // Server order is kept as is; no sorting or canonical reordering is applied to age bands.
        if (raw == null) return [];
        var total = raw.Sum(b => b.Count);
        // DefaultIfEmpty guards Max() against an empty list, which would otherwise throw.
        var max = raw.Select(b => b.Count).DefaultIfEmpty(0).Max();
        var buckets = new AgeBucket[raw.Count];
        for (var i = 0; i < raw.Count; i++)
        {
            var bucket = raw[i];
            // Lookup is by label first; the index only picks a fallback colour for labels outside
            // the table.
            var slot = SlotFor(bucket.Label, i);
            buckets[i] = new AgeBucket
            {
                LabelKey = slot.LabelKey,
                Count = bucket.Count,
                Percent = total == 0 ? 0 : AnalyticsMath.Percent(bucket.Count / (double)total),
                Fraction = AnalyticsMath.FractionOfMax(bucket.Count, max),
                BrushKey = slot.BrushKey,
            };
        }
        return buckets;
    }

    /// <summary>
    /// Résout une tranche par son libellé BRUT — jamais par position seule. Un libellé hors table
    /// garde une clé dérivée du libellé et prend la couleur du slot <paramref name="index"/>, avec
    /// un <b>avertissement</b>, jamais une erreur.
    /// </summary>
    private static (string LabelKey, string BrushKey) SlotFor(string? rawLabel, int index)
    {
        foreach (var (label, labelKey, brushKey) in AgeSlots)
        {
            // Ordinal, case-sensitive match: "30_Plus" would not match "30_plus" and would take
            // the fallback path.
            if (string.Equals(label, rawLabel, StringComparison.Ordinal)) return (labelKey, brushKey);
        }

        // The set is static and shared across threads, so access is serialised; a null label is
        // tracked as the empty string.
        lock (WarnedLabels)
        {
            if (WarnedLabels.Add(rawLabel ?? string.Empty))
            {
                Log.Warning(
                    "AnalyticsProjection : libellé de tranche d'âge non reconnu {Label} — clé i18n et couleur dégradées.",
                    rawLabel);
            }
        }
        // The index is clamped into the table, so a sixth or later unknown band reuses the last
        // brush, and a negative index the first.
        var (_, _, fallback) = AgeSlots[Math.Min(Math.Max(index, 0), AgeSlots.Length - 1)];
        // The derived key may have no matching resource; the warning above is the only signal.
        return ("ProdStat_Age_" + rawLabel, fallback);
    }

    private static readonly (string Label, string LabelKey, string BrushKey)[] AgeSlots =
    [
        ("0_3", "ProdStat_Age_0_3", "AgeBucket0Brush"),
        ("4_7", "ProdStat_Age_4_7", "AgeBucket1Brush"),
        ("8_14", "ProdStat_Age_8_14", "AgeBucket2Brush"),
        ("15_30", "ProdStat_Age_15_30", "AgeBucket3Brush"),
        ("30_plus", "ProdStat_Age_30_Plus", "AgeBucket4Brush"),
    ];

    /// <summary>
    /// Mémorise les libellés déjà signalés : un même libellé inconnu n'est averti qu'une fois par
    /// session d'application.
    /// </summary>
    private static readonly HashSet<string> WarnedLabels = new(StringComparer.Ordinal);

    /// <summary>
    /// Tri par avancement croissant ; à égalité, l'ordre du serveur est conservé.
    /// Le rattachement (projet + brosse) est porté par la ligne.
    /// Une session sans date de mise à jour connue est tracée (jamais silencieuse) et garde une
    /// colonne vide.
    /// </summary>
    public static SessionProgress[] BuildSessions(
        IReadOnlyList<AnalyticsSessionRow>? raw,
        string projectName,
        string projectBrushKey,
        IReadOnlyDictionary<Guid, DateTimeOffset>? updatedAt)
    {
        if (raw == null) return [];
        return
        [
            .. raw.Select(s =>
            {
                // Clamped so a server row with more open than total never yields a negative
                // resolved count.
                var resolved = Math.Max(0, s.Total - s.Open);
                DateTimeOffset? at = null;
                // A null dictionary means every row logs a warning and keeps a null UpdatedAt.
                if (updatedAt == null || !updatedAt.TryGetValue(s.BcfId, out var found))
                {
                    Log.Warning(
                        "AnalyticsProjection : aucune date de mise à jour pour la session {SessionId} ({SessionName}) — la colonne MAJ restera vide de sens sur cette ligne.",
                        s.BcfId, s.Name);
                }
                else
                {
                    at = found;
                }

                return new SessionProgress
                {
                    ProjectName = projectName,
                    ProjectBrushKey = projectBrushKey,
                    SessionName = s.Name,
                    Resolved = resolved,
                    Total = s.Total,
                    Percent = s.Total == 0 ? 0 : AnalyticsMath.Percent(resolved / (double)s.Total),
                    UpdatedAt = at,
                    IsComplete = s.Total > 0 && resolved == s.Total,
                };
            }).OrderBy(sp => sp.Percent),
        ];
    }
}
