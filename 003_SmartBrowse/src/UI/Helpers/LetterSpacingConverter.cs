using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace SmartBrowse.UI.Helpers;

/// <summary>
/// Letter-spaces a label by inserting a thin space (U+2009) between every pair of
/// adjacent characters. WPF's TextAlignment.Justify does NOT stretch text on the
/// last line (which single-line text always is), so native justify cannot do this.
/// Null and empty strings pass through; non-string values yield null.
/// </summary>
public sealed class LetterSpacingConverter : IValueConverter
{
    private const char ThinSpace = '\u2009';

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var s = value as string;
        // Null and empty return as-is, which also passes null through for non-string values.
        if (string.IsNullOrEmpty(s))
            return s;
        // Capacity covers one separator per character; "ABC" becomes "A B C" with thin spaces, 5
        // characters.
        var sb = new StringBuilder(s.Length * 2);
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0)
                sb.Append(ThinSpace);
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
