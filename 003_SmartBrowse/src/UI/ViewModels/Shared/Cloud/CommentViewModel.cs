/*
 * Wraps one CloudComment for display, taking the author's name and avatar URL from the supplied
 * ActorInfo and building body, tested-version, time and helpful texts through CloudText. Replies
 * are held as child view models in Replies, and RaiseLocalized walks down through them. The
 * helpful count and flag are view state that is written back into Model whenever it changes, so
 * anything reading Model sees what the panel shows.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One comment as the panel draws it, with its replies nested under it.
/// </summary>
public sealed partial class CommentViewModel : ObservableObject
{
    private readonly ActorInfo _actor;

    public CommentViewModel(CloudComment model, ActorInfo actor, bool isReply)
    {
        // A null model becomes an empty CloudComment, so every derived property can read Model
        // without null checks.
        Model = model ?? new CloudComment();
        _actor = actor;
        IsReply = isReply;
        // Assigning the backing fields rather than the generated properties keeps the change hooks
        // from firing, and so from writing back into Model, during construction.
        _helpfulCount = Model.HelpfulCount;
        _iFoundHelpful = Model.IFoundHelpful;
    }

    public ObservableCollection<CommentViewModel> Replies { get; } = new();

    public CloudComment Model { get; }

    public string Id => Model.Id;
    public bool IsReply { get; }
    public bool IsDeleted => Model.Deleted;
    public bool IsMine => Model.IsMine;

    /// <summary>
    /// A deleted comment shows no author name, and a missing actor or a blank name shows "?".
    /// </summary>
    public string AuthorName => IsDeleted
        ? string.Empty
        : string.IsNullOrWhiteSpace(_actor?.Name) ? "?" : _actor.Name;
    public string Initials => CloudText.Initials(AuthorName);
    public string AvatarUrl => IsDeleted ? string.Empty : _actor?.AvatarUrl ?? string.Empty;

    [ObservableProperty]
    private ImageSource _avatar;

    public bool HasAvatar => Avatar != null;

    /// <summary>
    /// The avatar as a frozen ImageBrush, built once whenever the avatar is set.
    /// </summary>
    public Brush AvatarBrush { get; private set; }

    public string BodyText => IsDeleted ? CloudText.L("Cloud_CommentDeleted") : Model.Body;

    /// <summary>
    /// Deleted comments hide the tested version even when one is stored; the null-forgiving
    /// operator in TestedText relies on this check.
    /// </summary>
    public bool HasTested => !IsDeleted && !string.IsNullOrEmpty(Model.TestedRevitVersion);
    public string TestedText => HasTested
        ? CloudText.LF("Cloud_TestedIn", Model.TestedRevitVersion!)
        : string.Empty;

    public string TimeText => CloudText.Ago(Model.CreatedAt);

    [ObservableProperty]
    private int _helpfulCount;

    [ObservableProperty]
    private bool _iFoundHelpful;

    public string HelpfulText => CloudText.LF("Cloud_Helpful", HelpfulCount);

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// A deleted comment allows no action at all, and the user's own comment can be deleted but
    /// cannot be marked helpful or reported.
    /// </summary>
    public bool CanHelpful => !IsDeleted && !IsMine;
    public bool CanReply => !IsDeleted;
    public bool CanDelete => IsMine && !IsDeleted;
    public bool CanReport => !IsMine && !IsDeleted;
    public bool HasReplies => Replies.Count > 0;

    /// <summary>Re-emits the culture-dependent strings after a live change.</summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(BodyText));
        OnPropertyChanged(nameof(TestedText));
        OnPropertyChanged(nameof(TimeText));
        OnPropertyChanged(nameof(HelpfulText));
        // The recursion lets replies nested at any depth pick up the new culture.
        foreach (var reply in Replies)
        {
            reply.RaiseLocalized();
        }
    }

    partial void OnAvatarChanged(ImageSource value)
    {
        if (value == null)
        {
            AvatarBrush = null;
        }
        else
        {
            // Freezing lets WPF skip change tracking on the brush and lets it be used from other
            // threads.
            var brush = new ImageBrush(value) { Stretch = Stretch.UniformToFill };
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }
            AvatarBrush = brush;
        }
        // AvatarBrush and HasAvatar are plain properties, so their notifications must be raised by
        // hand here.
        OnPropertyChanged(nameof(AvatarBrush));
        OnPropertyChanged(nameof(HasAvatar));
    }

    partial void OnHelpfulCountChanged(int value)
    {
        // Keeps Model in step with the shown count, and refreshes HelpfulText because its number
        // comes from HelpfulCount.
        Model.HelpfulCount = value;
        OnPropertyChanged(nameof(HelpfulText));
    }

    partial void OnIFoundHelpfulChanged(bool value)
    {
        Model.IFoundHelpful = value;
    }
}
