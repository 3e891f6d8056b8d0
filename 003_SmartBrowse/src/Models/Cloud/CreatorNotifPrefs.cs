/*
 * Holds three creator notification switches, each on by default, addressed by the string keys
 * declared as constants. Get reads a switch by key. With returns a copy with one switch changed
 * and leaves the original instance unchanged.
 */
namespace SmartBrowse.Models.Cloud;

public sealed class CreatorNotifPrefs
{
    public const string KeyReplies = "replies";
    public const string KeyModeration = "moderation";
    public const string KeyFollowedCreators = "followedCreators";

    public bool Replies { get; set; } = true;
    public bool Moderation { get; set; } = true;
    public bool FollowedCreators { get; set; } = true;

    public bool Get(string key)
    {
        switch (key)
        {
            case KeyReplies: return Replies;
            case KeyModeration: return Moderation;
            case KeyFollowedCreators: return FollowedCreators;
            // An unrecognised key reads as enabled, which matches the defaults.
            default: return true;
        }
    }

    public CreatorNotifPrefs With(string key, bool value)
    {
        var copy = new CreatorNotifPrefs { Replies = Replies, Moderation = Moderation, FollowedCreators = FollowedCreators };
        switch (key)
        {
            case KeyReplies: copy.Replies = value; break;
            case KeyModeration: copy.Moderation = value; break;
            case KeyFollowedCreators: copy.FollowedCreators = value; break;
        }
        // An unrecognised key yields an unchanged copy; IsKnownKey lets callers check a key first.
        return copy;
    }

    public static bool IsKnownKey(string key) =>
        key == KeyReplies || key == KeyModeration || key == KeyFollowedCreators;
}
