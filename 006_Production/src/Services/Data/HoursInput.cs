using System;
using System.Globalization;

namespace Production.Services.Data;

/// <summary>
/// Normalizes an hours field on Enter/blur. Empty or unparseable text comes
/// back as absent so the host can restore the previous value; everything else
/// is checked against Hub's limits — 0.5 steps, max 24 — and rendered in the
/// current culture.
/// </summary>
public static class HoursInput
{
    /// <summary>Hub's own cap (SetUserTimeAsync).</summary>
    public const double Max = 24;

    private const double StepSize = 0.5;

    /// <summary>
    /// Accepts a comma or a dot as the decimal separator and parses the result
    /// invariantly. No range check here; see <see cref="IsInRange"/>.
    /// </summary>
    public static bool TryParse(string? text, out double hours)
    {
        hours = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // A comma becomes a dot, so "7,5" and "7.5" both parse as 7.5. A value with a thousands
        // separator such as "1,000.5" becomes "1.000.5" and fails to parse.
        var user = text.Trim().Replace(',', '.');
        if (!double.TryParse(user, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            return false;
        // NumberStyles.Float accepts "NaN" and "Infinity" spellings under the invariant culture,
        // so they are rejected here instead of reaching the range check.
        if (double.IsNaN(parsed) || double.IsInfinity(parsed)) return false;
        // Zero, negatives and >24 all parse; the row contract says where each goes.
        hours = parsed;
        return true;
    }

    /// <summary>True when the value is saveable: positive, at most <see cref="Max"/>.</summary>
    public static bool IsInRange(double hours) => hours > 0 && hours <= Max;

    /// <summary>
    /// Hub's rendering: "0.5", "6.5", "8" — two decimals at most, culture
    /// decimal, trailing zeros and separator gone.
    /// </summary>
    public static string Format(double hours) => hours.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// One stepper press from a base value: the result rounded to the nearest
    /// 0.5-grid line, clamped to 0–<see cref="Max"/>.
    /// </summary>
    public static double Step(double hours, double delta)
    {
        // The sum is snapped to the 0.5 grid with halves rounded away from zero. Step(7.3, 0.5)
        // gives 7.8 / 0.5 = 15.6, which rounds to 16 and so returns 8. Step(7.25, 0) gives 14.5,
        // which rounds to 15 and so returns 7.5.
        var next = Math.Round((hours + delta) / StepSize, MidpointRounding.AwayFromZero) * StepSize;
        // The clamp runs after rounding, so a step can never leave 0–24. Zero is reachable here
        // even though IsInRange rejects it.
        return next < 0 ? 0 : next > Max ? Max : next;
    }
}
