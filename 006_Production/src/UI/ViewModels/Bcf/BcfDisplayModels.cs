using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;

namespace Production.UI.ViewModels.Bcf;

/// <summary>Одна строка плашки References в детали топика.</summary>
public sealed class ReferenceRow
{
    public string Label     { get; init; } = string.Empty;
    public string Value     { get; init; } = string.Empty;
}

/// <summary>Сообщение в ленте деталей топика.</summary>
public sealed class MessageItemViewModel
{
    public string AuthorName    { get; init; } = string.Empty;
    public string? AuthorRole   { get; init; }       // gip/developer/admin/null
    public AvatarViewModel AuthorAvatar { get; init; } = new(string.Empty, string.Empty);
    public string TimeLabel     { get; init; } = string.Empty; // "2h ago"
    public string? Body         { get; init; }
    public bool IsMine          { get; init; }
    public bool HasAttachment   { get; init; }
}

/// <summary>Событие в ленте деталей топика.</summary>
public sealed class EventItemViewModel
{
    public string Text          { get; init; } = string.Empty;
    public string TimeLabel     { get; init; } = string.Empty;
    /// <summary>SOT — один цвет на тип события.</summary>
    public string DotBrushKey   { get; init; } = "Sot.WarnBrush";
}

/// <summary>Плашка приложения (viewpoint) в детали топика — с отрисованным скриншотом.</summary>
public sealed class AttachmentItemViewModel
{
    public string Label                   { get; init; } = string.Empty;
    public Guid ViewpointId               { get; init; }
    public Guid ViewpointGuid             { get; init; }
    public BitmapSource? Image            { get; init; }
    /// <summary>Можно открыть для аннотации (reviewPath есть + скрин загружен).</summary>
    public bool CanAnnotate               { get; init; }
    /// <summary>Tooltip кнопки аннотации: «Открыть в Revit и перерисовать», либо объяснение, почему недоступно.</summary>
    public string AnnotateTooltip         { get; init; } = string.Empty;

    /// <summary>
    /// Image is init-only, so HasImage is fixed once the item is built and needs no change
    /// notification.
    /// </summary>
    public bool HasImage => Image is not null;
}

/// <summary>
/// Файл из bcf.files — плашка под бабблом сообщения (или в Activity). Показывает или сам
/// <see cref="Thumbnail"/> (графический), или только подпись «Open in Revit» (любой тип).
/// MVVM-обёртка строки модели: IsImage/OpenTooltip/IsLastOfMessage считаются снаружи
/// (их нет в модели BcfAttachment), а Thumbnail приходит позже — отсюда
/// ObservableObject, чтобы привязка обновилась, когда превью загрузится.
/// </summary>
public sealed partial class FileAttachmentItemViewModel : ObservableObject
{
    private BitmapSource? _thumbnail;

    /// <summary>
    /// Assigned with null! and expected to be set by the creator in an object initializer; nothing
    /// here checks for it.
    /// </summary>
    public BcfAttachment Attachment       { get; init; } = null!;
    public string FileName                { get; init; } = string.Empty;
    public string SizeLabel               { get; init; } = string.Empty;
    public bool IsImage                   { get; init; }

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // SetProperty returns false when the same reference is assigned again, so HasThumbnail
            // is raised only on a real change; setting Thumbnail after construction is what makes
            // the preview appear in an already bound plate.
            if (SetProperty(ref _thumbnail, value))
                OnPropertyChanged(nameof(HasThumbnail));
        }
    }

    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>Tooltip плашки: «Open in Revit:\nplan.bcf\nDownload revit file.bcf from Open Collab».</summary>
    public string OpenTooltip { get; init; } = string.Empty;
    /// <summary>Скрывать для этого файла подпись отправителя (следующее сообщение — от него же).</summary>
    public bool IsLastOfMessage { get; init; } = true;
}

/// <summary>
/// Карточка топика в левом списке. UnreadCount и Priority берутся из BcfTopic —
/// счётчик модели, не локальное состояние.
/// </summary>
public sealed partial class TopicCardViewModel(
    BcfTopic model,
    string timeLabel,
    string assigneeInitials,
    string assigneeBrushKey,
    double cardMinHeight,
    string thumbnailKey,
    string? thumbnailSourceKey = null) : ObservableObject
{
    /// <summary>
    /// The card holds the model itself, so Ref, Title, Status, Priority and UnreadCount always
    /// reflect its current values rather than a snapshot.
    /// </summary>
    public BcfTopic Model { get; } = model;
    public string Ref => Model.Ref;
    public string Title => Model.Title;
    public BcfTopicStatus Status => Model.TopicStatus;
    public BcfPriority Priority => Model.Priority;
    public string TimeLabel { get; } = timeLabel;
    /// <summary>
    /// Read from the model on every get, but no change notification is raised here, so the badge
    /// refreshes only when the binding is re-read or the card is rebuilt.
    /// </summary>
    public int UnreadCount => Model.UnreadCount;
    public bool HasUnread => Model.UnreadCount > 0;
    public string AssigneeInitials { get; } = assigneeInitials;
    public string AssigneeBrushKey { get; } = assigneeBrushKey;
    public double CardMinHeight { get; } = cardMinHeight;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Одно изображение на карточку. Null — плейсхолдер.</summary>
    [ObservableProperty]
    private BitmapSource? _thumbnail;
    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>
    /// HasThumbnail is computed from Thumbnail and has no notification of its own, so without this
    /// hook the placeholder would stay visible after the card image arrives.
    /// </summary>
    partial void OnThumbnailChanged(BitmapSource? value) => OnPropertyChanged(nameof(HasThumbnail));

    /// <summary>Ключ кэша для этой карточки.</summary>
    public string ThumbnailKey { get; } = thumbnailKey;

    /// <summary>Ключ источника превью; если не задан — совпадает с ThumbnailKey.</summary>
    public string ThumbnailSourceKey { get; } = string.IsNullOrEmpty(thumbnailSourceKey) ? thumbnailKey : thumbnailSourceKey;

    /// <summary>Аватар assignee; null — аватара нет.</summary>
    [ObservableProperty]
    private ImageSource? _assigneeImage;
    public bool HasAssigneeImage => AssigneeImage is not null;

    /// <summary>
    /// Same rule as for the thumbnail: HasAssigneeImage is derived and must be raised by hand
    /// whenever the avatar changes, including back to null.
    /// </summary>
    partial void OnAssigneeImageChanged(ImageSource? value) => OnPropertyChanged(nameof(HasAssigneeImage));

    /// <summary>
    /// Cards with a minimum height of 68 or less are treated as compact; for example, 68 gives one
    /// title line of 17 and vertical margins of 4, while 69 gives two lines, 34, and margins of 6.
    /// </summary>
    private bool IsCompact => CardMinHeight <= 68;
    public Thickness ContentMargin => IsCompact ? new Thickness(11, 4, 14, 4) : new Thickness(11, 6, 14, 6);
    public double TitleMaxHeight => IsCompact ? 17 : 34;
}

/// <summary>Детальная карточка топика в центре.</summary>
public sealed class TopicDetailViewModel(
    BcfTopicDetail detail,
    string lotLevelLabel,
    IEnumerable<ReferenceRow> referenceRows,
    IEnumerable<HistoryItemViewModel> history) : ObservableObject
{
    public BcfTopic             Topic            { get; } = detail.Topic;
    public string Ref => Topic.Ref;
    public string Title => Topic.Title;
    public BcfTopicStatus Status => Topic.TopicStatus;
    public BcfPriority Priority => Topic.Priority;
    public string LotLevelLabel                     { get; } = lotLevelLabel;
    /// <summary>
    /// Viewpoints, reference rows and history are copied into new collections when the view model
    /// is created, so later changes to the source sequences are not reflected here.
    /// </summary>
    public ObservableCollection<BcfViewpoint>       Viewpoints { get; } = [.. detail.Viewpoints];
    /// <summary>
    /// The first viewpoint in the detail order is the primary one; an empty list leaves it null and
    /// HasViewpoint false.
    /// </summary>
    public BcfViewpoint? PrimaryViewpoint            { get; } = detail.Viewpoints.FirstOrDefault();
    public bool HasViewpoint                         => PrimaryViewpoint is not null;
    public ObservableCollection<ReferenceRow>             ReferenceRows { get; } = [.. referenceRows];
    public ObservableCollection<HistoryItemViewModel> History{ get; } = [.. history];
    /// <summary>
    /// Evaluated on every read with no notification, so a binding sees the count from when the
    /// collection was filled unless the property is re-read.
    /// </summary>
    public bool HasHistory                           => History.Count > 0;
}

/// <summary>Строка истории в детали топика.</summary>
public sealed class HistoryItemViewModel
{
    public string Text          { get; init; } = string.Empty;
    public string WhoWhen       { get; init; } = string.Empty;
    public string DotBrushKey   { get; init; } = string.Empty;
    public bool IsLast          { get; init; }
}
