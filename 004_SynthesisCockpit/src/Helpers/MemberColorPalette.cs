using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;

namespace SynthesisCockpit.Helpers;

/// <summary>
/// A stable colour per member: the key (user id, else name) picks one of a fixed palette, so a
/// member has the same colour in every list and every session.
/// </summary>
public static class MemberColorPalette
{
    private static readonly string[] Hex =
    {
        "#4A9EFF", "#A855F7", "#00C9A7", "#EF9F27", "#F25C54", "#3BB273",
        "#E85D9E", "#6C7BFF", "#14B8C4", "#C08B2C", "#8E6CEF", "#5AA469",
    };

    public static int IndexForKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return 0;
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim().ToLowerInvariant()));
        return h[0] % Hex.Length;
    }

    public static string HexForKey(string key) => Hex[IndexForKey(key)];

    public static Brush BrushForKey(string key)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(HexForKey(key)));
        b.Freeze();
        return b;
    }
}
