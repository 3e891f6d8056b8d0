using System.Globalization;
using System.Linq;

namespace Production.Services.Data.Bcfzip;

/// One line of the dialog: a message key and its arguments, or a fixed text. A translator
/// who breaks a placeholder shows the raw line rather than a crash.
public sealed class UiLine
{
    /// <summary>
    /// Null for a keyed line, never null for a fixed text. Format and ToString rely on this to tell
    /// the two apart.
    /// </summary>
    private readonly string _text;

    // A fixed text is stored apart from the key, so an empty key is never taken to mean
    // a fixed text.
    private UiLine(string text)
    {
        // A fixed text has no key or arguments, so it is never localized.
        Key = "";
        Args = System.Array.Empty<object>();
        _text = text ?? "";
    }

    public string Key { get; }
    public System.Collections.Generic.IReadOnlyList<object> Args { get; }

    /// Whether the line is shown as a warning.
    public bool Highlighted { get; }

    /// <summary>
    /// A public constructor always builds a keyed line, even when the key is null or "".
    /// </summary>
    public UiLine(string key, params object[] args) : this(key, false, args) { }

    /// A highlighted line.
    public static UiLine Warn(string key, params object[] args)
    {
        return new UiLine(key, highlighted: true, args: args);
    }

    private UiLine(string key, bool highlighted, object[] args)
    {
        Key = key ?? "";
        // The arguments are copied, so later changes to the caller's array do not alter the line.
        Args = args == null ? System.Array.Empty<object>() : args.ToArray();
        Highlighted = highlighted;
    }

    /// A string composed directly by this code, with no message key and nothing to translate.
    public static UiLine Bounded(string text)
    {
        return new UiLine(text);
    }

    /// Looks up the key, renders each argument and fills the placeholders.
    public string Format(System.Func<string, string> localize)
    {
        // A fixed text is returned as is, whatever localize would give.
        if (_text != null) return _text;
        // A missing translation falls back to the key itself as the format.
        var fmt = localize(Key) ?? Key;
        var formatted = new object[Args.Count];
        for (int i = 0; i < formatted.Length; i++)
        {
            formatted[i] = Resolve(Args[i], localize);
        }
        try
        {
            // Invariant culture keeps numbers and dates the same in every UI language.
            return string.Format(CultureInfo.InvariantCulture, fmt, formatted);
        }
        catch (System.FormatException)
        {
            // A translator who moved or retyped a placeholder shows the raw line, not a crash.
            return fmt;
        }
    }

    /// A string argument is bounded before it reaches a label; a nested line is our own code
    /// and is shown whole.
    static string Resolve(object argument, System.Func<string, string> localize)
    {
        if (argument == null) return "";
        if (argument is UiLine nested) return nested.Format(localize);
        // Formattable values are not cut, because their length is set by the type, not by the
        // file.
        if (argument is System.IFormattable fmt) return fmt.ToString(null, CultureInfo.InvariantCulture);
        // Any other value, such as file text, is limited to 300 shown characters.
        return ImportTextLimits.Shown(argument.ToString(), ImportTextLimits.LineArgument);
    }

    public override string ToString()
        => _text ?? (Args.Count == 0 ? Key : Key + "(" + string.Join(",", Args.Select(a => a == null ? "" : a is System.IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : a.ToString())) + ")");
}
