using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Lordador.UI.Helpers;
using Production.Models;

namespace Production.UI.Converters;

/// <summary>
/// Maps a string color key → SolidColorBrush. Lives here (not a generic element
/// selector in Lordador.UI) because the mapping pulls BCF status/priority
/// colors — exactly the metadata Lordador.UI must stay unaware of.
///
/// Resources resolve from the PLUGIN's own theme dictionary
/// (Themes/Tokens.Production.{Dark,Light}.xaml), not Application.Current.
/// Access is serialised through a single lock.
/// </summary>
internal static class BrushLookup
{
    private static readonly object Gate = new();

    // Settable SolidColorBrush cache: every hit mutates Color in place across
    // theme flips, so bound visuals re-tint without being re-materialised.
    private static readonly Dictionary<string, SolidColorBrush> Live = new(StringComparer.Ordinal);

    // One picked foreground per ACCENT FILL — ResolveInk's record.
    private static readonly Dictionary<string, SolidColorBrush> Ink = new(StringComparer.Ordinal);

    // One nudged foreground per (colour, chip) pair — ResolveOnChip's record.
    private static readonly Dictionary<string, SolidColorBrush> OnChip = new(StringComparer.Ordinal);

    // Token reads go straight to the plugin's own theme dictionaries;
    // ThemeManager.ThemeChanged is the signal to re-read them, after which
    // every cached brush below is re-tinted in place.
    private const string DarkSource = "/Production;component/UI/Themes/Tokens.Production.Dark.xaml";
    private const string LightSource = "/Production;component/UI/Themes/Tokens.Production.Light.xaml";

    private static ResourceDictionary _tokens;
    private static Lordador.UI.Helpers.ThemeMode _tokensTheme;
    private static bool _hooked;

    /// <summary>Live brush for <paramref name="key"/>, re-pointed on a theme
    /// change. A non-solid brush is returned as it is; a missing key or a
    /// failed lookup returns <paramref name="fallback"/>.</summary>
    public static Brush Resolve(string key, Brush? fallback = null)
    {
        if (string.IsNullOrEmpty(key))
            return fallback;
        try
        {
            lock (Gate)
            {
                Hook();
                // The token dictionary is fetched before the cache is read, so a failed dictionary
                // load returns the fallback even for a key already cached.
                var tokens = Tokens(ThemeManager.CurrentTheme);
                if (tokens == null) return fallback;
                if (Live.TryGetValue(key, out var live))
                    return live;
                if (tokens[key] is not Brush source)
                    return fallback;
                // Only solid brushes are copied into the live cache; gradients and other brushes
                // are handed out unchanged and are never re-tinted.
                if (source is not SolidColorBrush solid)
                    return source;

                // A new unfrozen brush is made so its Color can be reassigned in place on a theme
                // change; the dictionary's own brush is left untouched.
                var keep = new SolidColorBrush(solid.Color);
                Live[key] = keep;
                return keep;
            }
        }
        catch { /* caller's fallback colour is the contract */ }
        return fallback;
    }

    /// <summary>Label foreground for a chip: the colour token over the chip's
    /// own fill token, pulled toward white (dark fill) or black (light fill) in
    /// up to twelve steps until a WCAG AA 4.5:1 floor is met. Cached per
    /// (colour, chip) pair and re-derived in place on a theme change.</summary>
    public static Brush ResolveOnChip(string colourKey, string chipKey)
    {
        if (string.IsNullOrEmpty(colourKey))
            return null;
        if (string.IsNullOrEmpty(chipKey))
            return Resolve(colourKey);
        // The cache key joins both token keys with '|'; the theme handler splits it back and skips
        // any key that does not split into exactly two parts.
        string pair = colourKey + "|" + chipKey;
        try
        {
            lock (Gate)
            {
                Hook();
                if (OnChip.TryGetValue(pair, out var hit))
                    return hit;
                var ink = new SolidColorBrush(OnChipColourFor(colourKey, chipKey));
                OnChip[pair] = ink;
                return ink;
            }
        }
        catch { return Resolve(colourKey); }
    }

    private static Color OnChipColourFor(string colourKey, string chipKey)
    {
        const double Floor = 4.5;
        var tokens = Tokens(ThemeManager.CurrentTheme);
        // With no solid colour token the label falls back to gray; with no solid chip fill the
        // token colour is used unchanged.
        if (tokens?[colourKey] is not SolidColorBrush brush)
            return Colors.Gray;
        if (tokens?[chipKey] is not SolidColorBrush fill)
            return brush.Color;

        // 0.18 relative luminance splits dark fills from light; a dark fill pulls the label toward
        // white, a light one toward black.
        var target = Luminance(fill.Color) < 0.18 ? Colors.White : Colors.Black;
        // Mix the token's colour toward the target one step at a time and keep
        // the first step that clears the floor; if none does, the step with the
        // highest contrast seen wins.
        var best = brush.Color;
        var bestRatio = Contrast(best, fill.Color);
        for (var step = 1; step <= 12; step++)
        {
            // Each step mixes another 6% toward the target, so step 12 reaches a 72% mix and the
            // label never turns fully white or black.
            var t = step * 0.06;
            var pulled = Color.FromArgb(
                brush.Color.A,
                (byte)(brush.Color.R + (target.R - brush.Color.R) * t),
                (byte)(brush.Color.G + (target.G - brush.Color.G) * t),
                (byte)(brush.Color.B + (target.B - brush.Color.B) * t));
            var ratio = Contrast(pulled, fill.Color);
            if (ratio > bestRatio)
            {
                best = pulled;
                bestRatio = ratio;
            }
            if (ratio >= Floor)
                return pulled;
        }
        return best;
    }

    /// <summary>Label ink for an ACCENT surface, picked not mixed: whichever of
    /// <c>ProdDiscFgBrush</c> and <c>ProdDiscInkBrush</c> contrasts more with the
    /// fill, the former on a tie. Cached per fill key and re-picked on a theme
    /// change.</summary>
    public static Brush ResolveInk(string fillKey)
    {
        if (string.IsNullOrEmpty(fillKey))
            return Resolve("ProdDiscFgBrush");
        try
        {
            lock (Gate)
            {
                Hook();
                if (Ink.TryGetValue(fillKey, out var hit))
                    return hit;
                var ink = new SolidColorBrush(InkColourFor(fillKey));
                Ink[fillKey] = ink;
                return ink;
            }
        }
        catch { return Resolve("ProdDiscFgBrush"); }
    }

    private static Color InkColourFor(string fillKey)
    {
        var tokens = Tokens(ThemeManager.CurrentTheme);
        // If the foreground token is missing white is used; if the ink token is missing it matches
        // the foreground, so the pick reduces to one colour.
        var white = (tokens?["ProdDiscFgBrush"] as SolidColorBrush)?.Color ?? Colors.White;
        var black = (tokens?["ProdDiscInkBrush"] as SolidColorBrush)?.Color ?? white;
        if (tokens?[fillKey] is not SolidColorBrush fill)
            return white;
        // On equal contrast the foreground wins because the comparison is >=.
        return Contrast(white, fill.Color) >= Contrast(black, fill.Color)
            ? white
            : black;
    }

    /// <summary>WCAG 2.x contrast between two OPAQUE colours.</summary>
    internal static double Contrast(Color a, Color b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        // The ratio ranges from 1 (identical) to 21 (black on white); the 0.05 terms keep the
        // division finite for pure black.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private static double Luminance(Color c)
        => 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);

    private static double Channel(byte v)
    {
        var c = v / 255.0;
        // sRGB linearisation; 0.03928 is the threshold used by the WCAG 2.x definition of relative
        // luminance.
        return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    private static void OnThemeChanged(object? sender, EventArgs e)
    {
        lock (Gate)
        {
            var tokens = Tokens(ThemeManager.CurrentTheme);
            // If the new theme's dictionary fails to load, every cached brush keeps its old
            // colour.
            if (tokens == null) return;

            foreach (var pair in Live)
            {
                try
                {
                    if (tokens[pair.Key] is not SolidColorBrush src) continue;
                    // A frozen brush would throw on assignment, so it is skipped rather than
                    // logged.
                    if (pair.Value.IsFrozen) continue;
                    pair.Value.Color = src.Color;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex,
                        "Production: re-tinting {Key} failed", pair.Key);
                }
            }
            // Chip labels are derived from two tokens, so they are recomputed through the same
            // routine rather than copied.
            foreach (var pair in OnChip)
            {
                try
                {
                    var parts = pair.Key.Split('|');
                    if (pair.Value.IsFrozen) continue;
                    if (parts.Length != 2) continue;
                    // The chip fill moved under this glyph: re-derive, in
                    // place, on the same pair rule as the cache.
                    pair.Value.Color = OnChipColourFor(parts[0], parts[1]);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex,
                        "Production: re-inking chip {Key} failed", pair.Key);
                }
            }
            foreach (var pair in Ink)
            {
                try
                {
                    if (pair.Value.IsFrozen) continue;
                    pair.Value.Color = InkColourFor(pair.Key);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex,
                        "Production: re-inking {Key} failed", pair.Key);
                }
            }
        }
    }

    private static void Hook()
    {
        // _hooked is only read and written under Gate, so the handler is attached once per process
        // and never detached.
        if (_hooked) return;
        _hooked = true;
        ThemeManager.ThemeChanged += OnThemeChanged;
    }

    /// <summary>The plugin's own token dictionary for the given theme — a fresh
    /// XAML read only when the theme changes. A failed load is traced and
    /// yields null.</summary>
    private static ResourceDictionary Tokens(Lordador.UI.Helpers.ThemeMode mode)
    {
        // Only one dictionary is kept: a theme switch replaces it, and switching back reloads from
        // XAML.
        if (_tokens != null && _tokensTheme == mode)
            return _tokens;
        try
        {
            _tokens = new ResourceDictionary
            {
                Source = new Uri(mode == Lordador.UI.Helpers.ThemeMode.Light ? LightSource : DarkSource, UriKind.RelativeOrAbsolute),
            };
            _tokensTheme = mode;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Production] token dictionary load failed: {ex}");
            // Clearing the field means a failed load is retried on the next call instead of
            // serving the previous theme's tokens.
            _tokens = null;
        }
        return _tokens;
    }
}

/// <summary>Maps a <see cref="BcfTopicStatus"/> to the status chip's brush. Lives in
/// Production (not Lordador.UI) because it pulls the concrete BCF status metadata
/// that Lordador.UI must stay unaware of; resources resolve through
/// <see cref="BrushLookup"/> so a running window re-points on a theme switch.</summary>
public sealed class BcfStatusToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not BcfTopicStatus status) return null;
        return BrushLookup.Resolve(BcfEnums.BrushKey(status));
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

// The status's soft tint brush.
public sealed class BcfStatusToSoftBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not BcfTopicStatus status) return null;
        return BrushLookup.Resolve(BcfEnums.SoftBrushKey(status));
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

// The status's border brush, named off the soft key.
public sealed class BcfStatusToBorderBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not BcfTopicStatus status) return null;
        // Swapping the "BcfSoft" prefix for "BcfBorder" names the border token.
        return BrushLookup.Resolve(BcfEnums.SoftBrushKey(status).Replace("BcfSoft", "BcfBorder"));
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Maps a <see cref="BcfPriority"/> to the priority pill's brush.</summary>
public sealed class BcfPriorityToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not BcfPriority prio) return null;
        return BrushLookup.Resolve(BcfEnums.BrushKey(prio));
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

// The priority pill's soft tint brush.
public sealed class BcfPriorityToSoftBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not BcfPriority prio) return null;
        // "BcfPrio…Brush" → "BcfPrioSoft…Brush": the pair's token-tree spelling.
        return BrushLookup.Resolve(BcfEnums.BrushKey(prio).Replace("Prio", "PrioSoft"));
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Maps a <see cref="BcfTopicStatus"/> to its localized display label.</summary>
public sealed class BcfStatusToLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not BcfTopicStatus status) return null;
        return Lordador.UI.Helpers.Localizer.Instance[BcfEnums.LabelKey(status)];
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Maps a <see cref="BcfPriority"/> to its localized display label.</summary>
public sealed class BcfPriorityToLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not BcfPriority prio) return null;
        return Lordador.UI.Helpers.Localizer.Instance[BcfEnums.LabelKey(prio)];
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// A theme-token key string to the brush it names, resolved through
/// <see cref="BrushLookup"/>. A non-string or missing key yields null.
/// </summary>
public sealed class BrushKeyConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => BrushLookup.Resolve(value as string);
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Readable FOREGROUND for a chip: the colour key (value) over the chip's
/// fill key (parameter), nudged dark or light until it clears 4.5:1 (AA).
/// </summary>
public sealed class ChipInkConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => BrushLookup.ResolveOnChip(value as string, p as string);
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Fill token key to a PICKED ink foreground: the disc foreground or the disc
/// ink, whichever contrasts more with the fill — a pick, not a mix.
/// </summary>
public sealed class DiscInkConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => BrushLookup.ResolveInk(value as string);
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Renders a string with a thin space (U+2009) between its characters for
/// letter-spacing, which WPF has no property for. A non-string value yields null.
/// </summary>
public sealed class LetterSpacingConverter : IValueConverter
{
    private const char ThinSpace = '\u2009';

    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        var s = value as string;
        // Null and empty pass through unchanged, so a non-string value yields null.
        if (string.IsNullOrEmpty(s)) return s;
        // Capacity 2n covers n characters and n−1 separators; for example "ABC" becomes "A B C"
        // with thin spaces, five characters.
        var sb = new StringBuilder(s.Length * 2);
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0) sb.Append(ThinSpace);
            sb.Append(s[i]);
        }
        return sb.ToString();
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// (track width, fraction) → fill width. Binds a Border's Width directly, so
/// it needs no inner element.
/// </summary>
public sealed class FractionWidthConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type t, object? p, CultureInfo c)
    {
        // A missing, NaN or non-positive track gives a zero fill.
        if (values == null || values.Length < 2) return 0.0;
        if (values[0] is not double track || double.IsNaN(track) || track <= 0) return 0.0;

        // The converter parameter carries an inset subtracted from the track;
        // no parameter = no inset.
        double inset = 0.0;
        // The inset is parsed with the invariant culture so "4.5" reads the same on a
        // comma-decimal system; an unparseable parameter leaves it at 0.
        if (p != null && double.TryParse(
                System.Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var i))
        {
            inset = i;
        }
        // An inset wider than the track clamps to a zero track rather than a negative width.
        track = Math.Max(0.0, track - inset);

        // Only a boxed double counts; an int fraction reads as 0 and gives an empty fill.
        double fraction = values[1] is double d ? d : 0.0;
        if (fraction < 0.0) fraction = 0.0;
        if (fraction > 1.0) fraction = 1.0;
        // For example a 200 track with inset 8 and fraction 0.5 gives 96.
        return track * fraction;
    }
    public object?[] ConvertBack(object? value, Type[] t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// (track width, value, maximum) -> fill width. Same shape as
/// <see cref="FractionWidthConverter"/>, but takes the raw value and maximum
/// instead of a fraction.
/// </summary>
public sealed class SliderFillWidthConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type t, object? p, CultureInfo c)
    {
        if (values == null || values.Length < 3) return 0.0;
        if (values[0] is not double track || double.IsNaN(track) || track <= 0) return 0.0;
        double value = values[1] is double v ? v : 0.0;
        double max = values[2] is double m ? m : 0.0;

        // A zero or negative maximum gives a zero fill, never a divide-by-zero.
        if (max <= 0) return 0.0;

        // For example value 30 of max 120 gives 0.25, so a 200 track fills to 50.
        double fraction = value / max;
        if (fraction < 0.0) fraction = 0.0;
        if (fraction > 1.0) fraction = 1.0;
        return track * fraction;
    }
    public object?[] ConvertBack(object? value, Type[] t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// (a, b) → true when both are set and are the same instance. Null or
/// <c>DependencyProperty.UnsetValue</c> on either side returns false.
/// </summary>
public sealed class RefEqualsConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type t, object? p, CultureInfo c)
    {
        if (values == null || values.Length < 2) return false;
        object? a = values[0];
        object? b = values[1];
        if (a == null || b == null) return false;
        if (a == DependencyProperty.UnsetValue || b == DependencyProperty.UnsetValue) return false;
        // Identity, not equality: two equal but distinct instances return false.
        return ReferenceEquals(a, b);
    }
    public object?[] ConvertBack(object? value, Type[] t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// (a, b) → true when both are set and equal by <c>object.Equals</c>. Null or
/// <c>DependencyProperty.UnsetValue</c> on either side returns false — never
/// null and never a throw, so the multi-binding stays intact.
/// </summary>
public sealed class ValueEqualsConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type t, object? p, CultureInfo c)
    {
        if (values == null || values.Length < 2) return false;
        object? a = values[0];
        object? b = values[1];
        if (a == null || b == null) return false;
        if (a == DependencyProperty.UnsetValue || b == DependencyProperty.UnsetValue) return false;
        return object.Equals(a, b);
    }
    public object?[] ConvertBack(object? value, Type[] t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>(format, args…) → the format string filled with the arguments.
/// <paramref name="values"/>[0] is the localized format, the rest its arguments
/// (unset values become null). Formats with the culture the engine passes. A
/// missing or empty format yields empty; a format that throws a
/// <see cref="FormatException"/> is returned as it is.</summary>
public sealed class TrFormatConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type t, object? p, CultureInfo c)
    {
        if (values == null || values.Length == 0) return string.Empty;
        if (values[0] is not string format || string.IsNullOrEmpty(format)) return string.Empty;
        var args = new object?[values.Length - 1];
        for (int i = 1; i < values.Length; i++)
            args[i - 1] = values[i] == DependencyProperty.UnsetValue ? null : values[i];
        // A null culture falls back to the current culture; extra arguments are ignored and too
        // few throw FormatException, which returns the raw format.
        try { return string.Format(c ?? CultureInfo.CurrentCulture, format, args); }
        catch (FormatException) { return format; }
    }
    public object?[] ConvertBack(object? value, Type[] t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Localization key → its localized display string. A null/empty key
/// yields empty so an unsurfaced binding renders nothing.</summary>
public sealed class TrKeyConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is string key && !string.IsNullOrEmpty(key))
            return Lordador.UI.Helpers.Localizer.Instance[key];
        return string.Empty;
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Int 0-100 → 0.0-1.0, clamped; anything else → 0.0.</summary>
public sealed class PercentFractionConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => value is int v ? Math.Max(0, Math.Min(100, v)) / 100.0 : 0.0;
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Int 0-100 → the complementary 0.0-1.0 fraction (100 - v), so it and
/// <see cref="PercentFractionConverter"/> always sum to 1.0; anything else → 0.0.</summary>
public sealed class PercentRemainderFractionConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => value is int v ? (100 - Math.Max(0, Math.Min(100, v))) / 100.0 : 0.0;
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Int percent → the progress bar fill: the Solved colour from 90, the
/// InProgress colour from 60, the danger colour below. A non-int value reads
/// the primary text colour.</summary>
public sealed class PercentToProgressBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not int v)
            return BrushLookup.Resolve("Text1Brush");
        return BrushLookup.Resolve(
            v >= 90 ? "BcfSolvedBrush"
            : v >= 60 ? "BcfInProgressBrush"
            : "DangerBrush");
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>(bool) → Visibility. False (or a non-bool) → Collapsed, true →
/// Visible; ConvertBack reads Visible as true.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        bool b = value is bool on && on;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c)
        => value is Visibility v && v == Visibility.Visible;
}

/// <summary>(bool) → Visibility, inverted. True → Collapsed, false (or a
/// non-bool) → Visible; ConvertBack reads anything but Visible as true.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        bool b = value is bool on && on;
        return b ? Visibility.Collapsed : Visibility.Visible;
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c)
        => value is Visibility v ? v != Visibility.Visible : true;
}

/// <summary>bool → bool, inverted, ConvertBack symmetric so a two-way
/// consumer round-trips. A non-bool yields false.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => value is bool b ? !b : false;
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c)
        => value is bool b ? !b : false;
}

/// <summary>
/// Maps a count to Collapsed/Visible: <c>&gt; 0</c> shows.
/// </summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => value is int count && count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Null, or an empty string, → Collapsed; anything else → Visible.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => value == null || value is string s && s == string.Empty
            ? Visibility.Collapsed
            : Visibility.Visible;
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Maps an <c>ImageSource</c> to a frozen <c>ImageBrush</c> carrying it, with
/// <c>Stretch = UniformToFill</c> so the image fills the surface while keeping
/// its aspect.
/// </summary>
public sealed class ImageSourceToImageBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not ImageSource src) return null;
        var brush = new ImageBrush(src) { Stretch = Stretch.UniformToFill };
        // Freezing lets the brush be shared and skips change tracking; the source image itself is
        // not frozen here.
        brush.Freeze();
        return brush;
    }
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
