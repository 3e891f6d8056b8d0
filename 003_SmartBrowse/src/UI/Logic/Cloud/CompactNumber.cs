using System;
using System.Globalization;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Kompaktní zápis čísel: do 999 beze změny, do 9 999 s jedním desetinným
/// místem a „k", do 999 999 celé tisíce „k", dále obdobně „M".
/// Čisté funkce.
/// </summary>
public static class CompactNumber
{
    public static string Format(long n)
    {
        // Negative counts show as "0".
        if (n < 0) n = 0;
        if (n < 1000) return n.ToString(CultureInfo.InvariantCulture);
        // One decimal place below 10k: 1234 → "1.2k", 1000 → "1.0" trimmed to "1k", and 9999
        // rounds up to "10k".
        if (n < 10_000) return TrimZero((n / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)) + "k";
        // Integer division truncates: 15999 → "15k", 999999 → "999k".
        if (n < 1_000_000) return (n / 1000).ToString(CultureInfo.InvariantCulture) + "k";
        // Same pattern as thousands: 1250000 → "1.3M" (the midpoint rounds away from zero),
        // 2000000 → "2M".
        if (n < 10_000_000) return TrimZero((n / 1_000_000.0).ToString("0.0", CultureInfo.InvariantCulture)) + "M";
        return (n / 1_000_000).ToString(CultureInfo.InvariantCulture) + "M";
    }

    private static string TrimZero(string s) => s.EndsWith(".0", StringComparison.Ordinal) ? s.Substring(0, s.Length - 2) : s;
}
