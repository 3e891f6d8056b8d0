namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Why <see cref="PublishRequestBuilder.Blockers"/> believes an add-in would be rejected (ftr-0363), so
/// the WPF layer puts it under the right field instead of showing one catch-all line.
/// </summary>
public enum PublishBlocker
{
    /// <summary>
    /// None means no blocker; the numbered values after it give each problem its own field, so one
    /// reason cannot stand in for another.
    /// </summary>
    None = 0,
    /// <summary>
    /// A new reason takes the next free number rather than slotting in, so existing numbers keep
    /// their meaning.
    /// </summary>
    NoFile = 1,
    FileTooLarge = 2,
    NameRequired = 3,
    NameTooLong = 4,
    CategoryRequired = 5,
    RevitVersionRequired = 6,
    ImageRequired = 7,
    TooManyImages = 8,
    TooManyDocuments = 9,
    NoThumbnail = 10,
    ChangelogRequired = 11,
    ChangelogTooLong = 12,
    DescriptionTooLong = 13,
    BadSourceUrl = 14,
    BadTags = 15,
    /// <summary>A new version whose package is byte-for-byte the current one — the server rejects.</summary>
    NoChange = 16,
    /// <summary>ftr-0425: an organisation-licensed add-in raised with no licence on it.</summary>
    LicenceRequired = 17,
}
