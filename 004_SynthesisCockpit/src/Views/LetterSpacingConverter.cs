using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace SynthesisCockpit.Views
{
    /// <summary>
    /// XAML has no letter-spacing — the wide kicker style is faked by
    /// separating every character with a thin space (U+2009).
    /// </summary>
    public sealed class LetterSpacingConverter : IValueConverter
    {
        private const char ThinSpace = '\u2009';

        /// <summary>Uppercase the value before spacing.</summary>
        public bool Upper { get; set; }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Non-string values become null and null or empty strings are returned unchanged, so
            // no spacing is ever added to nothing.
            var s = value as string;
            if (string.IsNullOrEmpty(s))
                return s;

            // Either the Upper property or a ConverterParameter of "upper" turns uppercasing on,
            // using the UI culture.
            if (Upper || parameter as string == "upper")
                s = s.ToUpper(CultureInfo.CurrentUICulture);

            // Capacity 2n fits n characters plus n-1 separators; "ab" becomes "a", thin space,
            // "b", with no trailing space.
            var sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0)
                    sb.Append(ThinSpace);
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
