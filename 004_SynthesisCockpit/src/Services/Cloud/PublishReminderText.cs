using System;
using System.Globalization;
using Lordador.UI.Helpers;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// Shared text of the publish reminder. Recap = the whole publish state; Line = one lot's status.
/// The date shown is the publish timestamp, rendered in the user's local zone.
/// </summary>
internal static class PublishReminderText
{
    public static string Recap(LotPublishState s)
    {
        if (s == null) return "";
        return s.NeverPublished
            ? Format("Sync_ModelReminder_Never", s.Changed, s.LotCode)
            : Format("Sync_ModelReminder_Changed", s.Changed, s.LotCode, s.VersionNo, s.ModelName,
                DateText(s.VersionDateUtc));
    }

    public static string Line(LotPublishState s)
    {
        if (s == null) return "";
        if (s.NeverPublished) return Format("Mdl_MyLot_Never", s.LotCode, s.Changed);
        // Any non-zero Changed, negative included, picks the changed wording.
        return s.Changed != 0
            ? Format("Mdl_MyLot_Changed", s.LotCode, s.Changed, s.VersionNo, DateText(s.VersionDateUtc))
            : Format("Mdl_MyLot_UpToDate", s.LotCode, s.VersionNo, DateText(s.VersionDateUtc));
    }

    private static string DateText(DateTime? utc)
    {
        // A missing date shows a dash, so templates always get an argument.
        if (utc == null) return "—";
        var v = utc.Value;
        // A timestamp not tagged UTC is still converted by ToLocalTime, which treats Unspecified
        // as UTC but leaves Local values as they are.
        return v.ToLocalTime().ToString("d", CultureInfo.CurrentUICulture);
    }

    private static string Format(string key, params object[] args)
    {
        var pattern = LocalizationService.GetString(key);
        // A pattern that references more arguments than given throws FormatException, and the raw
        // pattern is shown instead.
        try { return string.Format(CultureInfo.CurrentUICulture, pattern, args); }
        catch (FormatException) { return pattern; } // never dies on a template mismatch
    }
}
