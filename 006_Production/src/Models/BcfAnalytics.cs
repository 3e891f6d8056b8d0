using System;

namespace Production.Models;

/// <summary>
/// Indicateurs d'analyse des sujets BCF : comptages, âges, répartitions et
/// avancement par session. Une propriété nulle signifie une valeur absente,
/// pas un zéro.
/// </summary>
public sealed class BcfAnalytics
{
    public int OpenTopics { get; init; }

    public int TotalTopics { get; init; }

    /// <summary>Ouvertures moins clôtures sur la semaine.</summary>
    public int OpenDeltaWeek { get; init; }

    /// <summary>Âge médian des sujets ouverts, en jours.</summary>
    public double MedianAgeDays { get; init; }

    /// <summary>Évolution de l'âge médian sur une semaine, en jours.</summary>
    public double MedianAgeDeltaDays { get; init; }

    /// <summary>Sujets ouverts depuis plus de 7 jours.</summary>
    public int StaleOver7 { get; init; }

    /// <summary>
    /// Share of open topics older than 7 days; the scale is not fixed here.
    /// </summary>
    public double StaleOver7Pct { get; init; }

    /// <summary>
    /// Open topics older than 30 days, by analogy with StaleOver7.
    /// </summary>
    public int StaleOver30 { get; init; }

    public double StaleOver30Pct { get; init; }

    /// <summary>Sujets ouverts sans assigné, <c>null</c> quand inconnu.</summary>
    public int? Unassigned { get; init; }

    /// <summary>Prochaine échéance, <c>null</c> s'il n'y en a aucune.</summary>
    public DateTime? NextReviewDate { get; init; }

    /// <summary>
    /// Number of topics due on NextReviewDate.
    /// </summary>
    public int NextReviewTopics { get; init; }

    public string Scope { get; init; }

    public string? Phase { get; init; }

    public int SessionCount { get; init; }

    /// <summary>Tranches d'ancienneté.</summary>
    public AgeBucket[] AgeBuckets { get; init; } = Array.Empty<AgeBucket>();

    public StatusCount[] StatusMix { get; init; } = Array.Empty<StatusCount>();

    public PriorityCount[] PriorityMix { get; init; } = Array.Empty<PriorityCount>();

    /// <summary>Avancement par session.</summary>
    public SessionProgress[] Sessions { get; init; } = Array.Empty<SessionProgress>();
}

/// <summary>Une tranche d'ancienneté.</summary>
public sealed class AgeBucket
{
    public string LabelKey { get; init; }

    public int Count { get; init; }

    /// <summary>Part du total en pourcent, entier.</summary>
    public int Percent { get; init; }

    /// <summary>Part du total dans 0-1.</summary>
    public double Fraction { get; init; }

    public string BrushKey { get; init; }
}

/// <summary>Une tranche de statut.</summary>
public sealed class StatusCount
{
    public BcfTopicStatus Status { get; init; }

    public int Count { get; init; }

    public int Percent { get; init; }

    public double Fraction { get; init; }
}

/// <summary>Une tranche de priorité.</summary>
public sealed class PriorityCount
{
    public BcfPriority Priority { get; init; }

    public int Count { get; init; }

    public double Fraction { get; init; }
}

/// <summary>
/// Avancement d'une session : sujets résolus sur le total.
/// </summary>
public sealed class SessionProgress
{
    public string? ProjectName { get; init; }

    public string? ProjectBrushKey { get; init; }

    public string? SessionName { get; init; }

    public int Resolved { get; init; }

    public int Total { get; init; }

    /// <summary>
    /// Resolved over Total as a percentage, e.g. 3 of 4 gives 75.
    /// </summary>
    public int Percent { get; init; }

    /// <summary>Dernière mise à jour, <c>null</c> si inconnue.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    public string? UpdatedLabel { get; init; }

    public bool IsComplete { get; init; }
}
