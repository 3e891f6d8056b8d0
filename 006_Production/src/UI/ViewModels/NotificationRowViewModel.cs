using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;
using Lordador.UI.Helpers;

namespace Production.UI.ViewModels;

/// <summary>
/// One notification row plus the actor's avatar. <see cref="Model"/> is the
/// authoritative record, so this row only adds the presentation bits the bell list needs:
/// the humanised sentence, the grouped time-window label and the avatar image.
/// </summary>
public sealed partial class NotificationRowViewModel : ObservableObject
{
    public NotificationRowViewModel(ProductionNotification model, string timeLabel)
    {
        Model     = model;
        // Fields are set directly so no change notifications fire before the row is bound.
        _timeLabel = timeLabel;
        _text     = Sentence(model);
        ColourBrushKey = CategoryPalette.BrushKeyFor(model?.ActorInitials);
    }

    /// <summary>Rebuild the humanised sentence after a language switch - no data involved.</summary>
    public void RebuildSentence() => Text = Sentence(Model);

    /// <summary>The notification - source of truth for the read-state and the navigation target.</summary>
    public ProductionNotification Model { get; }

    public string?  ActorInitials  => Model.ActorInitials;
    public string?  TopicRef       => Model.TopicRef;
    /// <summary>
    /// Read straight from the model, so a change to the read state is not raised from this row.
    /// </summary>
    public bool     IsUnread       => Model.IsUnread;
    public bool     HasActorImage  => ActorImage is not null;

    // Resource key of the avatar fill for this actor.
    public string ColourBrushKey { get; }

    [ObservableProperty] private string _timeLabel = string.Empty;
    [ObservableProperty] private string _text      = string.Empty;

    /// <summary>
    /// The avatar's image source - null until one is set. HasActorImage (observed) flips the
    /// initials-vs-image visibility.
    /// </summary>
    [ObservableProperty] private System.Windows.Media.ImageSource? _actorImage;

    /// <summary>
    /// HasActorImage is computed, so its change must be raised by hand whenever the image changes,
    /// or the initials-vs-image swap never updates.
    /// </summary>
    partial void OnActorImageChanged(System.Windows.Media.ImageSource? value)
        => OnPropertyChanged(nameof(HasActorImage));

    // Humanised sentence, localized. Each kind maps to a format-string resource with {0}
    // placeholders. The status the notification records is stored as a code and mapped to its
    // label here, so it reads in the current UI language.
    private static string Sentence(ProductionNotification n)
    {
        // A null model yields an empty sentence here, while the constructor still sets Model to
        // null, so the pass-through properties would throw on first read.
        if (n is null) return string.Empty;
        string a = n.ActorName ?? n.ActorInitials ?? string.Empty;
        // Unknown kinds fall back to the actor name alone; an actor with neither name nor initials
        // gives an empty string.
        return n.Kind switch
        {
            ProductionNotificationKind.CommentReplied => LF("Notif_CommentReplied", a, n.Payload),
            ProductionNotificationKind.CommentAdded   => LF("Notif_CommentAdded",   a),
            ProductionNotificationKind.AssignedToYou  => LF("Notif_AssignedToYou",  a),
            ProductionNotificationKind.Mentioned      => LF("Notif_Mentioned",      a),
            ProductionNotificationKind.TopicCreated   => LF("Notif_TopicCreated",   n.Payload),
            ProductionNotificationKind.StatusChanged  => LF("Notif_StatusChanged",
                L(BcfEnums.LabelKey(BcfEnums.StatusFromStored(n.Payload))), a),
            ProductionNotificationKind.ViewpointAdded => LF("Notif_ViewpointAdded", n.Payload),
            ProductionNotificationKind.Reminder       => LF("Notif_Reminder",       n.Payload),
            ProductionNotificationKind.TopicResolved  => LF("Notif_TopicResolved",  a),
            _                                         => a,
        };
    }

    private static string L(string key) => Lordador.UI.Helpers.Localizer.Instance[key];

    private static string LF(string key, params object?[] args)
    {
        string fmt = Lordador.UI.Helpers.Localizer.Instance[key];
        // If a translation's placeholders don't match the arguments, the raw format string is
        // shown instead of throwing, so a bad resource never breaks the row.
        try { return string.Format(fmt, args); }
        catch (System.FormatException) { return fmt; }
    }
}
