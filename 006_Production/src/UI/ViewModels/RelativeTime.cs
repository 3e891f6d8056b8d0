using Lordador.UI.Helpers;

namespace Production.UI.ViewModels;

/// <summary>
/// One relative-age phrase for both BCF panels, so a project card and a task's
/// evidence read the same way. <see cref="Label"/> turns an elapsed span into a
/// short label the caller can surface — a next review (unchecked rows) or the age
/// of a <c>last_check_in</c>.
/// </summary>
internal static class RelativeTime
{
    /// <summary>Short label for <paramref name="age"/>, e.g. "2 hours ago".</summary>
    public static string Label(TimeSpan age)
    {
        // Under an hour shows minutes, floored at 1 so a fresh age never reads "0 minutes ago"; 90
        // seconds gives 1.
        if (age.TotalMinutes < 60)
            return LF("Proj_AgoMinutes", Math.Max(1, (int)age.TotalMinutes));
        if (age.TotalHours < 24)
            return LF("Proj_AgoHours", (int)age.TotalHours);
        // Between 24 and 48 hours reads "yesterday"; from 48 hours on, whole days, so 50 hours
        // gives 2.
        if (age.TotalDays < 2)
            return Localizer.Instance["Proj_Yesterday"];
        return LF("Proj_AgoDays", (int)age.TotalDays);
    }

    private static string LF(string key, params object[] args)
    {
        string f = Localizer.Instance[key];
        // A translation whose placeholders don't match the arguments falls back to the raw string
        // instead of throwing.
        try { return string.Format(f, args); }
        catch (FormatException) { return f; }
    }
}
