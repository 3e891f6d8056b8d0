using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// What the publish dialog is doing, which decides what the button sends. The server has one call per step and does not guess — the same body could be an update, or the start of a new test version.
/// </summary>
public enum PublishMode
{
    /// <summary>A brand new family, pretested and private at first.</summary>
    FirstPublication,

    /// <summary>A new version of something already on the gallery. The text is applied at once; a file goes to the test first.</summary>
    NewVersion,

    /// <summary>Another try after the pretest failed — the server starts a fresh test version and clears the last result.</summary>
    CorrectedVersion,

    /// <summary>Send what is missing to the submission already waiting on this file. No new test is started.</summary>
    Resume,
}

/// <summary>
/// Everything the dialog holds, in one place. Plain data — the rules below judge it without any UI, and the dialog only reads it at the moment the button is pressed, so a half-typed description does not trigger a request.
/// </summary>
public sealed class CommunityPublishForm
{
    public PublishMode Mode { get; set; }

    /// <summary>A brand new family. It needs a machine category, an RFA, a thumbnail and at least one image.</summary>
    public bool IsInitialKind { get; set; }

    public bool HasRfa { get; set; }
    public long RfaBytes { get; set; }
    public bool HasThumbnail { get; set; }

    public string? Name { get; set; }

    /// <summary>The exact machine category string. Required only for a brand new family.</summary>
    public string? Category { get; set; }

    /// <summary>One revit.exe major version, e.g. <c>"2025"</c> — never the build number shown in the title bar. Required for a brand new family or when an RFA is included.</summary>
    public string? RevitVersion { get; set; }

    public string? Description { get; set; }
    public string? SourceUrl { get; set; }
    public string? TagsText { get; set; }

    /// <summary>Required only when an RFA is included in a new version submission. May be empty when only text or an image changes.</summary>
    public string? Changelog { get; set; }

    /// <summary>How many images would be sent — the new ones on a first publication, the replacement set on a new version. Existing images the publisher kept are not counted.</summary>
    public int ImageCount { get; set; }

    public int DocumentCount { get; set; }

    /// <summary>A new version sends images only when asked, because nothing is wrong with the ones already there.</summary>
    public bool ReplaceImages { get; set; }

    public bool ReplaceDocuments { get; set; }

    /// <summary>A text field was changed since the version started — needed to say "no change" when nothing else is offered.</summary>
    public bool TextChanged { get; set; }

    /// <summary>The publisher confirmed the licence for a submitted version that contains candidate files.</summary>
    public bool LicenceAccepted { get; set; }
}

/// <summary>
/// The details the version being edited is known to have — what was loaded, or what the publish just saved.
/// </summary>
public sealed class DetailsBaseline
{
    public string? Name { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public string? SourceUrl { get; set; }
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
}

public static class CommunityPublishRules
{
    public const long MiB = 1048576L;

    /// <summary>The backend keeps an RFA upload below 50 MB.</summary>
    public const long RfaMaxBytes = 52428800L;

    /// <summary>The backend keeps a thumbnail upload below 1 MB.</summary>
    public const long ThumbMaxBytes = 1048576L;

    /// <summary>The backend keeps one gallery image below 5 MB.</summary>
    public const long ImageMaxBytes = 5242880L;

    /// <summary>The backend keeps one datasheet PDF below 2 MB.</summary>
    public const long DocumentMaxBytes = 2097152L;

    public const int MaxImages = 6;
    public const int MaxDocuments = 5;
    public const int ChangelogMaxChars = 500;
    public const int NameMaxChars = 200;
    public const int DescriptionMaxChars = 4000;
    public const int SourceUrlMaxChars = 500;
    public const int MaxTags = 20;
    public const int TagMaxChars = 40;

    /// <summary>
    /// The one call this form's button makes, so the request on the wire is exactly the contract the backend expects.
    /// </summary>
    public static PublishStartCall ChooseStart(PublishMode mode)
    {
        return mode switch
        {
            PublishMode.FirstPublication => PublishStartCall.StagedFirstPublication,
            PublishMode.NewVersion or PublishMode.CorrectedVersion => PublishStartCall.StartSubmission,
            _ => PublishStartCall.None,
        };
    }

    /// <summary>Whether this publication is a brand new family rather than a new version of an existing one.</summary>
    public static bool IsInitialKind(PublishMode mode, string? familyStatus)
    {
        if (mode == PublishMode.FirstPublication)
        {
            return true;
        }

        // A corrected version of a rejected family needs the same category and the same initial files as a first publication — a resume does not, because it starts nothing.
        return mode == PublishMode.CorrectedVersion && string.Equals(familyStatus, "rejected", StringComparison.Ordinal);
    }

    public static bool SendsImages(CommunityPublishForm f)
    {
        return f != null && (f.IsInitialKind || f.ReplaceImages);
    }

    public static bool SendsDocuments(CommunityPublishForm f)
    {
        return f != null && (f.IsInitialKind || f.ReplaceDocuments);
    }

    public static bool StartsSubmission(CommunityPublishForm f)
    {
        // Text-only edits of an existing family do not start a submission. They are sent as a
        // details patch instead.
        return f != null && (f.IsInitialKind || f.HasRfa || f.ReplaceImages || f.ReplaceDocuments);
    }

    /// <summary>A change log explains what the new model fixes, so it is asked for exactly when a new model is being offered.</summary>
    public static bool RequiresChangelog(CommunityPublishForm f)
    {
        return f != null && !f.IsInitialKind && f.HasRfa;
    }

    /// <summary>Only a submission that carries the file declares its Revit build.</summary>
    public static bool RequiresRevitVersion(CommunityPublishForm f)
    {
        return f != null && (f.IsInitialKind || f.HasRfa);
    }

    public static bool RequiresLicence(CommunityPublishForm f) => StartsSubmission(f);

    /// <summary>
    /// Everything that stops the publish button — the first line the publisher needs fixing on. <see cref="PublishBlocker.None"/> means the call can be made.
    /// </summary>
    public static PublishBlocker Validate(CommunityPublishForm? f)
    {
        if (f == null)
        {
            return PublishBlocker.NoFile;
        }

        // Resume returns before any field check, so nothing entered on the form can block it.
        if (f.Mode == PublishMode.Resume)
        {
            // A resume sends nothing itself — whatever is still missing is uploaded for the submission already waiting.
            return PublishBlocker.None;
        }

        if (f.IsInitialKind && !f.HasRfa)
        {
            return PublishBlocker.NoFile;
        }

        // Also catches a file that was chosen but is empty or could not be read.
        if (f.HasRfa && f.RfaBytes <= 0)
        {
            return PublishBlocker.NoFile;
        }

        if (f.HasRfa && f.RfaBytes > RfaMaxBytes)
        {
            return PublishBlocker.FileTooLarge;
        }

        string name = (f.Name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return PublishBlocker.NameRequired;
        }

        if (name.Length > NameMaxChars)
        {
            return PublishBlocker.NameTooLong;
        }

        if (f.IsInitialKind && string.IsNullOrWhiteSpace(f.Category))
        {
            return PublishBlocker.CategoryRequired;
        }

        // A brand new family and a version that carries a new file need the Revit build. A version with only descriptive metadata reuses whatever the family was created with.
        if (RequiresRevitVersion(f) && RevitYear.Normalize(f.RevitVersion).Length == 0)
        {
            return PublishBlocker.RevitVersionRequired;
        }

        if (SendsImages(f))
        {
            if (f.ImageCount < 1)
            {
                return PublishBlocker.ImageRequired;
            }

            if (f.ImageCount > MaxImages)
            {
                return PublishBlocker.TooManyImages;
            }
        }

        if (SendsDocuments(f) && f.DocumentCount > MaxDocuments)
        {
            return PublishBlocker.TooManyDocuments;
        }

        // A new model needs a thumbnail for the gallery before it can be sent.
        if (f.HasRfa && !f.HasThumbnail)
        {
            return PublishBlocker.NoThumbnail;
        }

        string changelog = (f.Changelog ?? string.Empty).Trim();
        if (RequiresChangelog(f) && changelog.Length == 0)
        {
            return PublishBlocker.ChangelogRequired;
        }

        // The length limit applies even when a changelog is optional, so an over-long optional
        // changelog still blocks.
        if (changelog.Length > ChangelogMaxChars)
        {
            return PublishBlocker.ChangelogTooLong;
        }

        if ((f.Description ?? string.Empty).Trim().Length > DescriptionMaxChars)
        {
            return PublishBlocker.DescriptionTooLong;
        }

        if (!IsValidSourceUrl(f.SourceUrl))
        {
            return PublishBlocker.BadSourceUrl;
        }

        if (!TagsAreValid(ParseTags(f.TagsText)))
        {
            return PublishBlocker.BadTags;
        }

        // Nothing offered and no text changed is not a version, so nothing is sent.
        if (!f.IsInitialKind && !StartsSubmission(f) && !f.TextChanged)
        {
            return PublishBlocker.NoChange;
        }

        if (RequiresLicence(f) && !f.LicenceAccepted)
        {
            return PublishBlocker.LicenceRequired;
        }

        return PublishBlocker.None;
    }

    /// <summary>http or https only, and not so long that it becomes an unusable wall of text.</summary>
    public static bool IsValidSourceUrl(string? url)
    {
        string u = (url ?? string.Empty).Trim();
        if (u.Length == 0)
        {
            // An empty URL is valid because the field is optional.
            return true;
        }

        return u.Length <= SourceUrlMaxChars && HttpUrl.IsMatch(u);
    }

    public static bool TagsAreValid(IReadOnlyList<string> tags)
    {
        if (tags == null)
        {
            return true;
        }

        if (tags.Count > MaxTags)
        {
            return false;
        }

        foreach (string t in tags)
        {
            // ParseTags never yields empty tags, so this mainly catches lists built elsewhere.
            if (string.IsNullOrEmpty(t) || t.Length > TagMaxChars)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Splits an entry box into tags — on commas, semicolons or new lines, and drops repeats so the same tag is not sent twice.</summary>
    public static List<string> ParseTags(string? text)
    {
        return (text ?? string.Empty)
            .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>A list of the TEXT tags, for putting back into an entry box.</summary>
    public static string JoinTags(IEnumerable<string> tags)
    {
        return string.Join(", ", (tags ?? Enumerable.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));
    }

    /// <summary>
    /// A regex rather than <c>Uri.TryCreate</c>, which also accepts ftp, file and schemeless values. http and https only.
    /// </summary>
    private static readonly Regex HttpUrl = new(@"^https?://\S+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only what differs from the baseline — what the dialog loaded, or what the publish just saved — goes into the patch; <c>null</c> when nothing differs.
    /// </summary>
    public static DetailsPatch? BuildDetailsPatch(
        DetailsBaseline? baseline,
        string? name,
        string? category,
        string? description,
        string? sourceUrl,
        string? tagsText)
    {
        baseline ??= new DetailsBaseline();

        var patch = new DetailsPatch();
        bool any = false;

        // A name is never cleared — the Name field itself stops the publish button first. A whitespace-only name is treated as unedited, because it is not saveable either.
        string n = (name ?? string.Empty).Trim();
        // An empty or whitespace name never goes into the patch, so Name cannot be cleared through
        // here.
        if (n.Length > 0 && !string.Equals(n, Trim(baseline.Name), StringComparison.Ordinal))
        {
            patch.Name = n;
            any = true;
        }

        string cat = (category ?? string.Empty).Trim();
        if (!string.Equals(cat, Trim(baseline.Category), StringComparison.Ordinal))
        {
            // An emptied field is sent as an explicit clear flag, not a value, so "clear" is not
            // confused with "unchanged".
            if (cat.Length == 0)
            {
                patch.ClearCategory = true;
            }
            else
            {
                patch.Category = cat;
            }

            any = true;
        }

        string desc = (description ?? string.Empty).Trim();
        if (!string.Equals(desc, Trim(baseline.Description), StringComparison.Ordinal))
        {
            if (desc.Length == 0)
            {
                patch.ClearDescription = true;
            }
            else
            {
                patch.Description = desc;
            }

            any = true;
        }

        string url = (sourceUrl ?? string.Empty).Trim();
        if (!string.Equals(url, Trim(baseline.SourceUrl), StringComparison.Ordinal))
        {
            if (url.Length == 0)
            {
                patch.ClearSourceUrl = true;
            }
            else
            {
                patch.SourceUrl = url;
            }

            any = true;
        }

        // The parsed tags are compared with whatever was loaded, not the raw text.
        List<string> tags = ParseTags(tagsText);
        List<string> current = (baseline.Tags ?? Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
        // Both order and case matter here. Reordering tags, or changing only their case, still
        // produces a patch.
        if (!tags.SequenceEqual(current, StringComparer.Ordinal))
        {
            // An EMPTY list is a real value here — it is how every tag is removed on purpose.
            patch.Tags = tags;
            any = true;
        }

        return any ? patch : null;
    }

    private static string Trim(string? s) => (s ?? string.Empty).Trim();

    /// <summary>
    /// A name with the <c>.rfa</c> extension taken off the end, its diacritics removed, lowercased, and runs of spaces, underscores and hyphens turned into single spaces. This is the comparison key for telling publishers about a name already on offer.
    /// </summary>
    public static string NormalizeFamilyName(string? name)
    {
        string n = (name ?? string.Empty).Trim();
        if (n.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
        {
            // Removes exactly four characters, the ".rfa" matched case-insensitively, so
            // "Door.RFA" becomes "Door".
            n = n.Substring(0, n.Length - 4);
        }

        // FormD splits accented letters into a base letter plus combining marks. The marks are
        // then skipped, so "Café" turns into "cafe".
        string decomposed = n.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(decomposed.Length);
        bool pendingSpace = false;

        foreach (char ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsWhiteSpace(ch) || ch == '_' || ch == '-')
            {
                // Separators at the start are dropped. A separator run is only written when a
                // later character follows, so trailing separators disappear: "_Big--Door_ "
                // becomes "big door".
                if (sb.Length > 0)
                {
                    pendingSpace = true;
                }

                continue;
            }

            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }

            sb.Append(char.ToLowerInvariant(ch));
        }

        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    public static System.Collections.Generic.HashSet<string> PublishedNameSet(System.Collections.Generic.IEnumerable<Models.Cloud.CommunityContribution>? mine)
    {
        var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        if (mine == null)
        {
            return set;
        }

        foreach (var f in mine)
        {
            string key = NormalizeFamilyName(f?.Name);
            // Names that normalise to empty are left out, so blank entries never match each other.
            if (key.Length > 0)
            {
                set.Add(key);
            }
        }

        return set;
    }
}
