using Lordador.UI.Helpers;
using Production.Services.Cloud;
using Production.Services.Data;

namespace Production.UI.ViewModels.Bcf;

/// <summary>
/// How an author reads. A member is named as is; an outside author gets a label in
/// front of the name they gave, and no avatar letters of a member.
/// The label is localized, so it cannot be composed by concatenation: a reordering
/// language would turn "External" + name into nonsense. One string takes a name and
/// says where it goes.
/// </summary>
internal static class AuthorDisplay
{
    public static string Name(AuthorAttribution attribution)
    {
        if (!attribution.IsExternal) return attribution.Name;
        string template = Localizer.Instance["Bcf_ExternalAuthor"];
        // A template without the {0} slot would drop the name, so the plain name is used instead.
        if (string.IsNullOrEmpty(template) || template.IndexOf("{0}", StringComparison.Ordinal) < 0)
            return attribution.Name;                      // a missing translation should not erase the name
        try
        {
            return string.Format(template, attribution.Name);
        }
        catch (FormatException) { return attribution.Name; }
    }

    /// <summary>The avatar letters, taken from the given name for an outside author.</summary>
    public static string Initials(AuthorAttribution attribution)
    {
        // A member without member data shows "?" rather than an empty avatar.
        if (!attribution.IsExternal) return attribution.Member?.Initials ?? "?";
        string initials = BcfRowCodec.InitialsOf(attribution.Name);
        return initials.Length > 0 ? initials : "?"; // an avatar with no initials is empty
    }
}
