using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Production.Models;
using Production.Services.Data;
using Production.Services.Data.Viewpoints;
using Production.Services.Revit;
using Production.UI.ViewModels.Annotation;
using Serilog;

namespace Production.UI.ViewModels.Bcf;

public sealed partial class ConversationViewModel : ObservableObject
{
    private readonly IBcfTopicSource _topics;
    private readonly IRevitViewpointService _revit;
    private readonly ViewpointPanelViewModel _viewpointPanel;
    private readonly BcfAttachmentFileCache? _files;
    private readonly LruCache<Guid, BitmapSource> _fileThumbs = new(64);
    private readonly HashSet<Guid> _openingFiles = [];
    private readonly List<BcfAttachment> _attachments = [];
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private const int ThumbDecodeWidth = 160;
    private int _fileGen;
    private int _messageAvatarGen;

    private BcfTopic? _topic;
    private IReadOnlyList<SqmMember> _members = [];
    private IReadOnlyList<BcfViewpoint> _viewpoints = [];
    private readonly List<BcfComment> _comments = [];
    private SqmMember? _me;
    private ThreadOpening? _opening;
    private bool _scrollOnNextLoad;

    private BcfViewpoint? _pending;
    private Guid _pendingOrgId;
    private PendingAttachmentOrigin _pendingOrigin;
    private BcfViewpoint? _sending;
    private bool _rebuildingLocalizedContent;

    /// <summary>
    /// Le fil affiché, reconstruit seulement quand ses données changent.
    /// </summary>
    public ObservableCollection<object> Items { get; } = [];

    [ObservableProperty]
    private string _draft = string.Empty;

    [ObservableProperty]
    private bool _isSending;

    /// <summary>
    /// The draft drives CanSend and its tooltip.
    /// </summary>
    partial void OnDraftChanged(string value)
    {
        RaiseSendState();
    }

    /// <summary>
    /// Sending locks the removal of the pending attachment as well as sending itself.
    /// </summary>
    partial void OnIsSendingChanged(bool value)
    {
        RaiseSendState();
        OnPropertyChanged(nameof(CanRemovePendingCapture));
        OnPropertyChanged(nameof(RemovePendingCaptureTooltip));
        RemovePendingCaptureCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Requires a loaded topic, a non-blank draft and neither this module nor the viewpoint panel
    /// busy.
    /// </summary>
    public bool CanSend =>
        !Busy &&
        !string.IsNullOrWhiteSpace(Draft) &&
        _topic != null;

    /// <summary>Raison d'un envoi désactivé : pas de sujet, brouillon vide ou écriture en cours.</summary>
    public string? SendTooltip => _topic == null
        ? Localizer.Instance["Bcf_NoTopicTip"]
        : string.IsNullOrWhiteSpace(Draft)
            ? Localizer.Instance["Bcf_SendTip"]
            : Busy
                ? Localizer.Instance["Bcf_BusyTip"]
                : null;

    /// <summary>Id de la pièce jointe qui part avec l'envoi en cours.</summary>
    private Guid? SendingViewpointId => _sending?.Id;

    /// <summary>Id de la pièce jointe en cours d'enregistrement pour le fil affiché.</summary>
    private Guid? _pendingViewpointId => _pending?.Id;

    /// <summary>Id actuel de la pièce jointe en cours d'enregistrement pour ce fil.</summary>
    public Guid? PendingViewpointId => _pendingViewpointId;

    /// <summary>Clé de l'instantané lié à la pièce jointe en cours d'enregistrement pour ce fil.</summary>
    public string? PendingSnapshotKey => _pending?.SnapshotKey;

    /// <summary>Vrai s'il y a une pièce jointe vue en cours d'enregistrement pour ce fil, avant l'envoi du message.</summary>
    public bool HasPendingViewpoint => _pending != null;

    /// <summary>La pièce jointe en attente peut être retirée tant qu'aucun envoi n'est en cours.</summary>
    public bool CanRemovePendingCapture => _pending != null && !IsSending;

    public string RemovePendingCaptureTooltip => IsSending
        ? Localizer.Instance["Bcf_BusyTip"]
        : Localizer.Instance["Bcf_ComposerRemoveCapture"];

    public string? PendingViewpointLabel => _pending == null
        ? null
        : Localizer.Instance[PendingAttachmentRules.PendingLabelKey(_pendingOrigin)];

    /// <summary>PJ en attente, en <see cref="AttachmentItemViewModel"/> — vignette incluse.</summary>
    public AttachmentItemViewModel? PendingAttachment { get; private set; }

    /// <summary>
    /// Returns null when nothing is pending, and its image is taken from the panel's current
    /// thumbnail.
    /// </summary>
    private AttachmentItemViewModel? BuildPendingAttachment() => _pending is { } row && _viewpointPanel != null
        ? new AttachmentItemViewModel
        {
            Label = row.Label,
            ViewpointId = row.Id,
            ViewpointGuid = row.Guid,
            Image = _viewpointPanel.ThumbFor(row.Guid),
            CanAnnotate = _viewpointPanel.CanAnnotateViewpoint(row.Guid),
            AnnotateTooltip = _viewpointPanel.AnnotateTooltipFor(row.Guid),
        }
        : null;

    /// <summary>Import possible sur un sujet chargé, hors écriture en cours.</summary>
    public bool CanAttachFile => _topic != null && !Busy;

    /// <summary>Raison d'un bouton d'import désactivé.</summary>
    public string AttachFileTooltip => _topic == null
        ? Localizer.Instance["Bcf_NoTopicTip"]
        : !Busy
            ? Localizer.Instance["Bcf_AttachFileTip"]
            : Localizer.Instance["Bcf_BusyTip"];

    /// <summary>
    /// Also re-raised from Load and RaiseSendState, since the active document is read only when the
    /// property is evaluated.
    /// </summary>
    public bool CanUseRevitActions => _revit.HasActiveDocument && !Busy;

    /// <summary>
    /// Écriture en cours sur ce module — envoi ou pièce jointe.
    /// </summary>
    private bool Busy => IsSending || (_viewpointPanel?.IsBusy ?? false);

    public string? RevitActionTooltip =>
        !_revit.HasActiveDocument
            ? Localizer.Instance["Bcf_NoDocumentTip"]
            : Busy
                ? Localizer.Instance["Bcf_BusyTip"]
                : null;

    public event EventHandler? CommentAdded;

    /// <summary>Demande la descente en fond de fil.</summary>
    public event EventHandler? ScrollToEndRequested;

    /// <summary>
    /// Subscribes to the panel and to culture changes. DetachLocalization must be called to
    /// unsubscribe, otherwise these handlers keep the instance reachable.
    /// </summary>
    public ConversationViewModel(
        IBcfTopicSource topics,
        IRevitViewpointService revit,
        ViewpointPanelViewModel viewpoints,
        BcfAttachmentFileCache? files = null)
    {
        _topics = topics;
        _revit = revit;
        _viewpointPanel = viewpoints;
        _files = files;
        if (_viewpointPanel != null)
        {
            // L'état occupé du panneau verrouille aussi l'envoi.
            _viewpointPanel.PropertyChanged += OnPanelPropertyChanged;
        }
        LocalizationService.CultureChanged += OnCultureChanged;
    }

    public void Clear()
    {
        _topic = null;
        _opening = null;
        _comments.Clear();
        _attachments.Clear();
        // Invalidates thumbnails still loading for the thread that is being cleared.
        _fileGen++; // les vignettes en chargement ne valent plus pour ce fil
        Items.Clear();
        Draft = string.Empty;
        _scrollOnNextLoad = false;
        DiscardPendingCapture();
        RaiseSendState();
    }

    /// <summary>Changement de compte : rien du fil précédent ne doit survivre.</summary>
    public void ResetForAccountChange()
    {
        // A failure while purging is logged and not rethrown, so the account change itself goes
        // ahead.
        try
        {
            Clear();
            _members = [];
            _viewpoints = [];
            _me = null;
            // Portraits still on their way for the previous account are dropped when they arrive.
            _messageAvatarGen++; // les portraits en route ne valent plus
            _fileThumbs.Clear();
            _openingFiles.Clear();
            _fileGen++;
            _pending = null;
            _pendingOrgId = Guid.Empty;
            RaisePendingState();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Production: la purge du fil de conversation a échoué");
        }
    }

    public void Load(
        BcfTopic topic,
        IReadOnlyList<BcfComment> comments,
        IReadOnlyList<BcfViewpoint>? viewpoints,
        IReadOnlyList<SqmMember> members,
        SqmMember? currentMember,
        IReadOnlyList<BcfHistoryEntry>? history,
        IReadOnlyList<BcfAttachment>? attachments = null)
    {
        // Comments are shown oldest first. Null comments or attachments are treated as empty
        // lists, and null attachment entries are dropped.
        var ordered = comments == null
            ? new List<BcfComment>()
            : comments.OrderBy(c => c.CreatedAt).ToList();

        // Pièces jointes du sujet, triées par date puis par id.
        var topicFiles = attachments == null
            ? new List<BcfAttachment>()
            : attachments
                .Where(a => a != null)
                .OrderBy(a => a.CreatedAt).ThenBy(a => a.Id)
                .ToList();

        bool sameTopic = _topic != null && topic != null && _topic.Id == topic.Id;
        var opening = topic == null ? null : ThreadRules.OpeningOf(topic, history);

        // Le fil a grandi, ou un envoi vient de le demander : on descend en fin de fil.
        bool extended =
            (sameTopic && ordered.Count > _comments.Count) ||
            (sameTopic && _scrollOnNextLoad);
        _scrollOnNextLoad = false;

        // Send() fait recharger le fil au retour du serveur ; si les données sont
        // rigoureusement identiques, le fil n'est pas reconstruit.
        bool unchanged = sameTopic &&
            _topic!.CreatedBy == topic!.CreatedBy && _topic.CreatedAt == topic.CreatedAt &&
            SameIds(_comments.Select(c => c.Id), ordered.Select(c => c.Id)) &&
            SameIds(_viewpoints.Select(v => v.Id), (viewpoints ?? []).Select(v => v.Id)) &&
            SameIds(_attachments.Select(a => a.Id), topicFiles.Select(a => a.Id)) &&
            _me?.UserId == currentMember?.UserId &&
            opening != null && opening.SameAs(_opening) &&
            ReferenceEquals(_members, members);

        // While a send is running, the draft and the pending attachment belong to that send and
        // are left in place. Otherwise a topic switch clears both.
        if (!sameTopic && !IsSending)
        {
            Draft = string.Empty;
            DiscardPendingCapture(); // la PJ appartient au fil dans lequel on l'a saisie
        }

        _topic = topic;
        _opening = opening;
        _members = members ?? new List<SqmMember>();
        _viewpoints = viewpoints ?? new List<BcfViewpoint>();
        _me = currentMember;

        _comments.Clear();
        _comments.AddRange(ordered);
        _attachments.Clear();
        _attachments.AddRange(topicFiles);

        // Le portail sert ces pièces jointes dans `topic`. Le module ne les affiche
        // pas — compte visible pour qu'un écart ne reste pas muet après livraison.
        int topicLevelFiles = BcfAttachmentRules.TopicLevelCount(topicFiles);
        // Logged only when the data changed, so identical reloads do not repeat the message.
        if (topicLevelFiles > 0 && !unchanged)
        {
            Log.Information("Conversation: {Count} pièce(s) jointe(s) du sujet {TopicId} sans commentaire — non affichée(s) dans le fil.", topicLevelFiles, topic?.Id);
        }

        // Send-state properties are raised even when the rebuild is skipped, because the topic or
        // the busy state may have changed.
        if (!unchanged) Rebuild();
        RaiseSendState();
        OnPropertyChanged(nameof(CanUseRevitActions));
        OnPropertyChanged(nameof(RevitActionTooltip));

        if (extended) ScrollToEndRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Compares two id sequences in order and by length. [a,b] vs [a,b] is true, [a,b] vs [b,a] is
    /// false, [a] vs [a,b] is false, and two empty sequences are true.
    /// </summary>
    private static bool SameIds(IEnumerable<Guid> a, IEnumerable<Guid> b)
    {
        using var ea = a.GetEnumerator();
        using var eb = b.GetEnumerator();
        while (true)
        {
            bool ma = ea.MoveNext();
            bool mb = eb.MoveNext();
            if (ma != mb) return false;
            if (!ma) return true;
            if (ea.Current != eb.Current) return false;
        }
    }

    /// <summary>
    /// Envoie le brouillon, avec la pièce jointe en attente s'il y en a une.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Send()
    {
        if (!CanSend) return;

        // Le texte et la pièce jointe sont figés avant l'attente.
        string text = Draft.Trim();
        // Topic id, pending row and org id are read before the await. Clear or a topic switch
        // during the call must not change what this send refers to.
        Guid topicId = _topic!.Id;
        var sent = _pending;
        var sentOrgId = _pendingOrgId;
        _sending = sent;
        bool written = false;

        IsSending = true;
        try
        {
            var result = await _topics.AddCommentAsync(topicId, text, sent?.Id, CancellationToken.None);

            switch (result)
            {
                case DataResult<BcfComment>.Ok ok:
                    written = true;
                    Draft = string.Empty;
                    // Le sujet peut partir de Clear pendant l'envoi : le commentaire, lui, a
                    // bien été écrit. Pas d'insertion dans le fil périmé — le rechargement
                    // du nouveau sujet, déclenché par CommentAdded, le ramène de toute façon.
                    if (_topic != null && _topic.Id == topicId)
                    {
                        _comments.Add(ok.Value);
                        Rebuild();
                        ScrollToEndRequested?.Invoke(this, EventArgs.Empty);
                        // Set after this Rebuild so that the reload raised by CommentAdded still
                        // counts as "extended" and scrolls to the end, even though its comment
                        // count then equals the one already shown.
                        _scrollOnNextLoad = true; // ce Load-ci ne doit pas geler le scroll qu'il cause
                    }
                    CommentAdded?.Invoke(this, EventArgs.Empty);
                    return;
                case DataResult<BcfComment>.NotFound:
                    Lordador.UI.Controls.MessageDialog.Info(Localizer.Instance["Bcf_ErrNotFound"], null);
                    break;
                case DataResult<BcfComment>.Forbidden:
                    Lordador.UI.Controls.MessageDialog.Warning(Localizer.Instance["Bcf_ErrForbidden"], null);
                    break;
                case DataResult<BcfComment>.Offline:
                    Lordador.UI.Controls.MessageDialog.Warning(Localizer.Instance["Bcf_ErrOffline"], null);
                    break;
                case DataResult<BcfComment>.Failed f:
                    Lordador.UI.Controls.MessageDialog.Error(Localizer.Instance["Bcf_ErrGeneric"], null);
                    Log.Warning("AddComment failed: {Code} {Detail}", f.Code, f.Detail);
                    break;
                default:
                    Lordador.UI.Controls.MessageDialog.Error(Localizer.Instance["Bcf_ErrGeneric"], null);
                    Log.Warning("AddComment returned an unhandled result: {Result}", result?.GetType().Name);
                    break;
            }
        }
        catch (Exception ex)
        {
            Lordador.UI.Controls.MessageDialog.Error(Localizer.Instance["Bcf_ErrGeneric"], null);
            Log.Warning(ex, "AddComment threw");
        }
        finally
        {
            // Runs on success, failure and exception alike. It has to run while _sending still
            // holds the sent row, because clearing _sending first would let MayDiscard treat that
            // row as discardable. IsSending is reset last, so the remove button comes back only
            // once the slot is settled.
            DisposeOfSentAttachment(sent, sentOrgId, written);
            _sending = null;
            IsSending = false;
        }
    }

    private void DisposeOfSentAttachment(BcfViewpoint? sent, Guid orgId, bool messageWasWritten)
    {
        // AfterSend compares the sent id with the id still in the slot. The slot is cleared only
        // as the rules decide, and otherwise the row that left with a failed message may be
        // deleted.
        switch (PendingAttachmentRules.AfterSend(sent?.Id, PendingViewpointId, messageWasWritten))
        {
            case SentAttachmentDisposal.ClearSlot:
                ClearPendingViewpoint();
                break;
            // Message perdu, slot gardé pour un rattachement : la vue partie d'ici ne sert plus.
            case SentAttachmentDisposal.DeleteSentRow when _viewpointPanel != null:
                // The message failed but the slot keeps its attachment for a new try. The row that
                // left with the failed send is deleted on the server.
                _ = DiscardAsync(sent!, orgId);
                break;
        }
    }

    [RelayCommand]
    private async Task CaptureView()
    {
        if (!CanUseRevitActions || _viewpointPanel == null || _topic == null) return;
        // The org id is read before the capture, so the row is tied to the org in which it was
        // created even if the panel loads another one during the await.
        var orgIdBefore = _viewpointPanel.LoadedOrgId;
        var viewpoint = await _viewpointPanel.CaptureAttachmentAsync();
        if (viewpoint == null) return;
        AdoptPending(viewpoint, orgIdBefore, PendingAttachmentOrigin.Capture);
    }

    [RelayCommand(CanExecute = nameof(CanRemovePendingCapture))]
    private void RemovePendingCapture()
    {
        if (_pending == null || IsSending) return;
        DiscardPendingCapture();
    }

    /// <summary>
    /// Oublie la pièce jointe en attente et la supprime côté serveur, sauf si elle part avec
    /// l'envoi en cours. Appelé par toute opération qui n'adopte pas aussitôt une
    /// pièce prête : changement de sujet, nouvelle pièce jointe — sinon la vue partirait au mauvais fil.
    /// </summary>
    public void DiscardPendingCapture()
    {
        // The attachment that leaves with the current send is never discarded here. Its fate is
        // decided by DisposeOfSentAttachment.
        if (!PendingAttachmentRules.MayDiscard(_pending?.Id, SendingViewpointId)) return;

        // The row and org id are copied before the slot is cleared, because the server delete runs
        // afterwards and still needs them.
        var p = _pending;
        var orgId = _pendingOrgId;
        // The slot is cleared before the delete starts, so the composer updates at once. The
        // delete is not awaited.
        ClearPendingViewpoint();

        // Suppression côté serveur, puis rafraîchissement des vignettes du panneau.
        if (_viewpointPanel == null) return;
        _ = DiscardAsync(p!, orgId);
    }

    private async Task DiscardAsync(BcfViewpoint pending, Guid orgId)
    {
        try
        {
            // The panel is notified only when the removal reports success.
            if (await _viewpointPanel!.RemoveCoreAsync(
                    pending.TopicId, orgId, pending.Guid, quiet: true))
            {
                _viewpointPanel.NotifyViewpointsChanged();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Discarding the pending composer capture failed");
        }
    }

    [RelayCommand(CanExecute = nameof(CanAttachFile))]
    private async Task AttachFile()
    {
        if (!CanAttachFile || _viewpointPanel == null) return;
        var attachment = await _viewpointPanel.AttachImageAsync();
        if (attachment == null) return;
        AdoptPending(attachment, _viewpointPanel.LoadedOrgId, PendingAttachmentOrigin.ImportedImage);
    }

    private void AdoptPending(BcfViewpoint row, Guid orgId, PendingAttachmentOrigin origin)
    {
        // The topic may change while the capture or import was awaited. A row made for another
        // topic is deleted, not adopted.
        if (_topic == null || _topic.Id != row.TopicId)
        {
            // Le sujet a changé pendant l'opération : la vue créée est supprimée.
            _viewpointPanel.RemoveCoreAsync(row.TopicId, orgId, row.Guid, quiet: true);
            return;
        }
        // Any previous pending attachment is discarded before the new one takes the slot, so one
        // message never carries two.
        DiscardPendingCapture();
        _pending = row;
        _pendingOrgId = orgId;
        _pendingOrigin = origin;
        RaisePendingState();
        _viewpointPanel.NotifyViewpointsChanged();
    }

    private void ClearPendingViewpoint()
    {
        _pending = null;
        RaisePendingState();
    }

    private void RaisePendingState()
    {
        PendingAttachment = BuildPendingAttachment();
        OnPropertyChanged(nameof(PendingAttachment));
        OnPropertyChanged(nameof(HasPendingViewpoint));
        OnPropertyChanged(nameof(PendingViewpointLabel));
        OnPropertyChanged(nameof(CanRemovePendingCapture));
        RemovePendingCaptureCommand.NotifyCanExecuteChanged();
    }

    private void RaiseSendState()
    {
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(SendTooltip));
        OnPropertyChanged(nameof(CanUseRevitActions));
        OnPropertyChanged(nameof(RevitActionTooltip));
        OnPropertyChanged(nameof(CanAttachFile));
        OnPropertyChanged(nameof(AttachFileTooltip));
        AttachFileCommand.NotifyCanExecuteChanged();
        SendCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reconstruit le fil à partir des données chargées.
    /// </summary>
    private void Rebuild()
    {
        Items.Clear();
        if (_topic == null) return;
        // With no opening recorded, it is derived from the topic alone, using no history.
        var opening = _opening ?? ThreadRules.OpeningOf(_topic, null);
        Items.Add(new EventItemViewModel
        {
            Text = LF(opening.Key, NameOf(_topic.CreatedBy)),
            TimeLabel = opening.At is { } openAt ? DisplayDates.DayTime(openAt, DateTimeOffset.Now, TimeZoneInfo.Local) : string.Empty,
            DotBrushKey = "BcfOpenBrush",
        });

        // Les pièces jointes d'un commentaire sont rendues juste après lui, toutes et
        // dans l'ordre. Chaque image jointe porte sa propre vignette.
        // Les portraits encore en route pour un fil précédent ne s'appliquent plus.
        int gen = ++_fileGen;
        int avatarGen = ++_messageAvatarGen;
        var attachmentsByComment = BcfAttachmentRules.ByComment(_attachments);
        foreach (var c in _comments)
        {
            var viewpoint = c.ViewpointId.HasValue
                ? _viewpoints.FirstOrDefault(v => v.Id == c.ViewpointId.Value)
                : null;
            // A comment without files gets an empty list, so the code below needs no null checks.
            if (!attachmentsByComment.TryGetValue(c.Id, out var files)) files = [];
            bool hasAttachment = viewpoint != null || files.Count > 0;

            var shape = ThreadRules.ShapeOf(c, hasAttachment);
            switch (shape)
            {
                case ThreadRowShape.Omitted:
                    // An omitted comment also skips its viewpoint and its files.
                    continue;
                case ThreadRowShape.AttachmentOnly:
                    break;
                default:
                {
                    // A comment whose author is not among the loaded members still gets an
                    // attribution, built from ExternalAuthor.
                    var author = AuthorAttribution.Of(c.ExternalAuthor, _members.FirstOrDefault(m => m.UserId == c.AuthorId));
                    var avatar = new AvatarViewModel(AuthorDisplay.Initials(author), author.Name);
                    if (author.Member is { } member &&
                        !string.IsNullOrWhiteSpace(member.AvatarUrl))
                    {
                        AvatarPhotoLoader.Load(member.AvatarUrl, _ui,
                            () => avatarGen == _messageAvatarGen,
                            img => avatar.Image = img);
                    }
                    Items.Add(new MessageItemViewModel
                    {
                        AuthorName = AuthorDisplay.Name(author),
                        AuthorAvatar = avatar,
                        AuthorRole = author.IsExternal ? string.Empty : RoleLabel(author.Member?.Role),
                        TimeLabel = DisplayDates.DayTime(c.CreatedAt, DateTimeOffset.Now, TimeZoneInfo.Local),
                        Body = c.Body,
                        IsMine = author.IsMine(c.AuthorId, _me),
                        HasAttachment = hasAttachment,
                    });
                    break;
                }
            }

            if (viewpoint != null)
            {
                Items.Add(new AttachmentItemViewModel
                {
                    Label = viewpoint.Label,
                    ViewpointId = viewpoint.Id,
                    ViewpointGuid = viewpoint.Guid,
                    Image = _viewpointPanel?.ThumbFor(viewpoint.Guid),
                    CanAnnotate = _viewpointPanel?.CanAnnotateViewpoint(viewpoint.Guid) == true,
                    AnnotateTooltip = _viewpointPanel?.AnnotateTooltipFor(viewpoint.Guid),
                });
            }

            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                bool isImage = BcfAttachmentRules.IsImage(file.Mime, file.FileName);
                var item = new FileAttachmentItemViewModel
                {
                    Attachment = file,
                    FileName = string.IsNullOrEmpty(file.FileName) ? "—" : file.FileName,
                    SizeLabel = BcfAttachmentRules.FormatSize(file.SizeBytes, k => Localizer.Instance[k], CultureInfo.CurrentUICulture),
                    IsImage = isImage,
                    OpenTooltip = Localizer.Instance[isImage ? "Bcf_AttachmentImageTip" : "Bcf_AttachmentFileTip"],
                    IsLastOfMessage = i == files.Count - 1,
                };
                Items.Add(item);
                if (isImage)
                {
                    LoadFileThumbnail(item, gen);
                }
            }
        }
    }

    /// <summary>
    /// Vignette d'une image jointe : téléchargement et décodage hors UI, adoptée
    /// seulement si le fil n'a pas été reconstruit entre-temps.
    /// </summary>
    private void LoadFileThumbnail(FileAttachmentItemViewModel item, int gen)
    {
        if (_files == null || item?.Attachment == null) return;
        if (_fileThumbs.TryGet(item.Attachment!.Id, out var cached))
        {
            // Différée, jamais d'adoption synchrone pendant un chargement.
            _ui.BeginInvoke(() => { if (gen == _fileGen) item.Thumbnail = cached; });
            return;
        }
        _ = LoadFileThumbnailAsync(item, gen);
    }

    private async Task LoadFileThumbnailAsync(FileAttachmentItemViewModel item, int gen)
    {
        try
        {
            var attachment = item.Attachment!;
            // The fetch and the decode run off the UI thread with ConfigureAwait(false). The
            // continuation is therefore not on the UI thread, which is why the result goes back
            // through BeginInvoke.
            var fetch = await Task.Run(() => _files!.EnsureLocalAsync(attachment, CancellationToken.None))
                .ConfigureAwait(false);
            if (!fetch.Succeeded) return;

            // Une image sans codec ne se décode pas : DecodeFile rend alors null.
            var image = await Task.Run(() => DecodeFile(fetch.Path!, ThumbDecodeWidth)).ConfigureAwait(false);
            if (image == null) return;

            // Cached by attachment id in an LRU of 64 entries, so a rebuild does not download or
            // decode the same image again.
            _fileThumbs.Set(attachment.Id, image);
            _ui.BeginInvoke(() => { if (gen == _fileGen) item.Thumbnail = image; });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Conversation: vignette de pièce jointe non chargée");
        }
    }

    private static BitmapSource? DecodeFile(string path, int decodeWidth)
    {
        try
        {
            using var stream = File.OpenRead(path);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image before the stream is disposed by the using. Freeze
            // makes the bitmap usable from the UI thread although it was built on a pool thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            // Only the width is set, so WPF keeps the aspect ratio. For example, a 3200x1600 image
            // decodes to 160x80.
            if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
            bitmap.EndInit();
            bitmap.Freeze();

            return bitmap;
        }
        catch (Exception ex) when (
            ex is NotSupportedException or ArgumentException or IOException
               or UnauthorizedAccessException or InvalidOperationException)
        {
            // Une image illisible n'est pas une erreur de l'application : niveau Debug.
            Log.Debug(ex, "Conversation: image de pièce jointe illisible ({Path})", path);
            return null;
        }
    }

    /// <summary>
    /// Ouvrir la pièce jointe : une image s'affiche dans la fenêtre d'annotation en lecture seule,
    /// un autre fichier passe à Windows.
    /// AllowConcurrentExecutions : un second clic sur la même pièce pendant son ouverture est
    /// simplement ignoré.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task OpenAttachment(FileAttachmentItemViewModel? item)
    {
        var attachment = item?.Attachment;
        if (attachment == null) return;
        if (_files == null)
        {
            Lordador.UI.Controls.MessageDialog.Warning(Localizer.Instance["Bcf_AttachmentDownloadFailed"], null);
            return;
        }

        // Un double-clic rapide ne lance pas deux ouvertures de la même pièce.
        if (!_openingFiles.Add(attachment.Id)) return;
        try
        {
            var fetch = await Task.Run(() => _files.EnsureLocalAsync(attachment, CancellationToken.None));
            if (!fetch.Succeeded)
            {
                Log.Warning("Conversation: pièce jointe {Id} non téléchargée ({Code})", attachment.Id, fetch.FailureCode);
                Lordador.UI.Controls.MessageDialog.Warning(Localizer.Instance["Bcf_AttachmentDownloadFailed"], null);
                return;
            }
            // Image : lue en octets et montrée en lecture seule ; repli Windows si elle est illisible.
            if (item!.IsImage && await TryShowImageAsync(fetch.Path!, item.FileName))
                return;
            OpenWithWindows(fetch.Path!, item.FileName);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Conversation: ouverture de la pièce jointe {Id} impossible", attachment.Id);
            Lordador.UI.Controls.MessageDialog.Warning(Localizer.Instance["Bcf_AttachmentDownloadFailed"], null);
        }
        finally
        {
            _openingFiles.Remove(attachment.Id);
        }
    }

    private async Task<bool> TryShowImageAsync(string path, string? title)
    {
        var bytes = await Task.Run(() =>
        {
            try { return File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Debug(ex, "Conversation: pièce jointe illisible ({Path})", path);
                return null;
            }
        });
        if (bytes == null) return false;

        var vm = new AnnotationViewModel(bytes, layer: null, title, isReadOnly: true);
        // An image that cannot be decoded gives no window. The view model is detached because it
        // is not shown.
        if (vm.Image == null) // octets accessibles mais image illisible (format non reconnu)
        {
            vm.Detach();
            return false;
        }

        var owner = _viewpointPanel?.DialogOwner?.Invoke();
        Views.Annotation.AnnotationWindow.ShowFor(owner, vm);
        return true;
    }

    private static void OpenWithWindows(string path, string displayName)
    {
        try
        {
            if (BcfAttachmentRules.MayOpenWithShell(path))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            else
            {
                // Fichier non ouvrable directement : on le montre dans l'explorateur.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                {
                    UseShellExecute = true,
                });
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Warning(ex, "Conversation: aucune application pour {Name}", displayName);
            // The message names the folder so the user can find the file by hand.
            Lordador.UI.Controls.MessageDialog.Warning(LF("Bcf_AttachmentOpenFailed", Path.GetDirectoryName(path)), null);
        }
    }

    /// <summary>
    /// Relit vignettes et droits d'annotation des vues jointes ; reconstruit le fil si l'un
    /// d'eux a changé.
    /// </summary>
    public void RefreshAttachments()
    {
        if (_topic == null || _viewpointPanel == null) return;

        bool attachmentsChanged = false;
        // The pending card is rebuilt only when its thumbnail reference, its annotate flag or its
        // tooltip differs from what the panel reports now.
        if (_pending != null &&
            (PendingAttachment is not { } pending ||
             !ReferenceEquals(pending.Image, _viewpointPanel.ThumbFor(_pending.Guid)) ||
             pending.CanAnnotate != _viewpointPanel.CanAnnotateViewpoint(_pending.Guid) ||
             !string.Equals(pending.AnnotateTooltip, _viewpointPanel.AnnotateTooltipFor(_pending.Guid), StringComparison.Ordinal)))
        {
            PendingAttachment = BuildPendingAttachment();
            OnPropertyChanged(nameof(PendingAttachment));
        }

        // The first thread attachment that is out of date triggers one full rebuild, and the loop
        // stops there.
        foreach (var item in Items)
        {
            if (item is AttachmentItemViewModel att &&
                (!ReferenceEquals(att.Image, _viewpointPanel.ThumbFor(att.ViewpointGuid)) ||
                 att.CanAnnotate != _viewpointPanel.CanAnnotateViewpoint(att.ViewpointGuid) ||
                 !string.Equals(att.AnnotateTooltip, _viewpointPanel.AnnotateTooltipFor(att.ViewpointGuid), StringComparison.Ordinal)))
            {
                attachmentsChanged = true;
                break;
            }
        }

        if (attachmentsChanged)
            Rebuild();
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        // Guards against a culture change raised again while the thread is being rebuilt.
        if (_rebuildingLocalizedContent) return;
        _rebuildingLocalizedContent = true;
        try
        {
            Rebuild();
        }
        finally
        {
            _rebuildingLocalizedContent = false;
        }
        OnPropertyChanged(nameof(SendTooltip));
        OnPropertyChanged(nameof(RevitActionTooltip));
        OnPropertyChanged(nameof(AttachFileTooltip));
        OnPropertyChanged(nameof(PendingViewpointLabel));
        OnPropertyChanged(nameof(RemovePendingCaptureTooltip));
        if (_pending != null) { PendingAttachment = BuildPendingAttachment(); OnPropertyChanged(nameof(PendingAttachment)); }
    }

    private void OnPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Seul l'état occupé du panneau (ou un changement global) touche l'envoi.
        if (e == null || string.IsNullOrEmpty(e.PropertyName) ||
            string.Equals(e.PropertyName, nameof(ViewpointPanelViewModel.IsBusy), StringComparison.Ordinal))
        {
            RaiseSendState();
        }
    }

    public void DetachLocalization()
    {
        LocalizationService.CultureChanged -= OnCultureChanged;
        if (_viewpointPanel != null)
            _viewpointPanel.PropertyChanged -= OnPanelPropertyChanged;
    }

    /// <summary>
    /// A creator who is not among the loaded members is shown as a dash.
    /// </summary>
    private string NameOf(Guid id) =>
        _members.FirstOrDefault(m => m.UserId == id)?.DisplayName ?? "—";

    private static string RoleLabel(string? role)
    {
        var key = SqmRole.LabelKey(role);
        return string.IsNullOrEmpty(key) ? string.Empty : Localizer.Instance[key];
    }

    private static string LF(string key, params object[] args)
    {
        var format = Localizer.Instance[key];
        // A localized string whose placeholders do not match the arguments is shown raw instead of
        // throwing.
        try { return string.Format(format, args); }
        catch (FormatException) { return format; }
    }
}
