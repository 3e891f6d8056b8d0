using System;

namespace Production.Services.Data;

/// <summary>
/// Named rules for Production per-account preferences — the parse,
/// write and validation choices stored as <c>key_value_data</c> pairs.
/// </summary>
/// <remarks>
/// Kept free of Supabase and WPF on purpose, so every branch is testable on its own.
/// </remarks>
public static class ProductionPreferenceRules
{
    /// <summary>The 84 px card body (the default).</summary>
    public const string DensityComfortable = "comfortable";

    /// <summary>The 68 px card body.</summary>
    public const string DensityCompact = "compact";

    /// <summary>Comfortable body height — also the fallback for an unrecognised density value.</summary>
    public const double CardHeightComfortable = 84;

    /// <summary>Compact mode card height, where that preference applies.</summary>
    public const double CardHeightCompact = 68;

    /// <summary>
    /// A stored boolean: <c>true</c> / <c>false</c>, case-insensitive and trimmed.
    /// Empty or unrecognised text keeps <paramref name="defaultValue"/>.
    /// </summary>
    public static bool ReadBool(string? raw, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
        raw = raw.Trim();
        if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) return false;
        return defaultValue;
    }

    /// <summary><c>true</c> / <c>false</c> text as Supabase expects for this flag.</summary>
    public static string WriteBool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Whitelist a density string to a <see cref="DensityComfortable"/> /
    /// <see cref="DensityCompact"/> token. Case-insensitive trim; anything else
    /// collapses to comfortable.
    /// </summary>
    public static string NormalizeDensity(string? raw)
        => string.Equals(raw?.Trim(), DensityCompact, StringComparison.OrdinalIgnoreCase)
            ? DensityCompact
            : DensityComfortable;

    /// <summary>Card body height for <see cref="NormalizeDensity"/> output: 84 comfortable, 68 compact.</summary>
    public static double CardMinHeightFor(string? density) => NormalizeDensity(density) switch
    {
        DensityCompact => CardHeightCompact,
        _ => CardHeightComfortable,
    };
}
