using System.Windows.Media;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using ViewModelBase = Lordador.UI.Helpers.ViewModelBase;
using SynthesisCockpit.ViewModels.Discussion;

namespace SynthesisCockpit.ViewModels;

/// <summary>
/// Ligne de la page "Demandes" — wraps d'un <see cref="RequestEntry"/> + l'avatar case + label
/// statut / lot / meta. Sélection via <see cref="IsSelected"/> (binding bi-directionnel ListView).
/// </summary>
public sealed class RequestRowViewModel : ViewModelBase
{
    public RequestEntry Entry { get; }

    /// <summary>
    /// Entry, requester and both lot brushes are fixed for the row's lifetime; only the labels,
    /// Reservation and selection change later.
    /// </summary>
    public RequestRowViewModel(RequestEntry entry, AvatarViewModel requester, Brush lotBrush, Brush lotSoftBrush)
    {
        Entry = entry;
        Requester = requester;
        LotBrush = lotBrush;
        LotSoftBrush = lotSoftBrush;
    }

    public string Uid => Entry?.Uid;
    /// <summary>
    /// A missing or whitespace-only lot shows "—" so the lot column never renders blank; a null
    /// Entry gives the same dash.
    /// </summary>
    public string Lot => string.IsNullOrWhiteSpace(Entry?.Lot) ? "—" : Entry.Lot;
    /// <summary>
    /// A null Entry reads as false here and in IsPending, so a row built without an entry still
    /// binds.
    /// </summary>
    public bool IsNewReservation => Entry?.IsNewReservation ?? false;
    public bool IsPending => Entry?.IsPending ?? false;
    public Brush LotBrush { get; }
    public Brush LotSoftBrush { get; }
    public AvatarViewModel Requester { get; }

    /// <summary>Clé pour StatusToBrushConverter (pending / approved / refused / linked).</summary>
    public string StatusKey => Entry?.Status switch
    {
        RequestStatus.ApprovedBySyn => "approved",
        RequestStatus.RejectedBySyn => "refused",
        RequestStatus.Materialized => "linked",
        _ => "pending"
    };

    /// <summary>
    /// These labels start null and are filled after construction; each setter raises
    /// PropertyChanged through Set.
    /// </summary>
    private string _statusLabel;
    public string StatusLabel { get => _statusLabel; set => Set(ref _statusLabel, value); }

    private string _typeLabel;
    public string TypeLabel { get => _typeLabel; set => Set(ref _typeLabel, value); }

    private string _meta;
    public string Meta { get => _meta; set => Set(ref _meta, value); }

    private string _requesterName;
    public string RequesterName { get => _requesterName; set => Set(ref _requesterName, value); }

    private string _ageLabel;
    public string AgeLabel { get => _ageLabel; set => Set(ref _ageLabel, value); }

    private string _reservationNumber;
    public string ReservationNumber { get => _reservationNumber; set => Set(ref _reservationNumber, value); }

    /// <summary>Reservation à laquelle la demande était rattachée (NewReservation réalisée). Null sinon.</summary>
    public ReservationEntry Reservation { get; set; }

    /// <summary>
    /// True only when the entry carries a non-empty reservation id, whether or not Reservation has
    /// been resolved yet.
    /// </summary>
    public bool HasReservationLink => !string.IsNullOrEmpty(Entry?.ReservationId);

    /// <summary>Sélection ListView — pilotée par le DataTrigger XAML.</summary>
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>
    /// Passing an empty name to PropertyChanged tells WPF bindings that every property changed, so
    /// the view re-reads all of them in one pass after the settable labels are filled.
    /// </summary>
    internal void RaiseAll() => OnPropertyChanged(string.Empty);
}

/// <summary>Ligne label / valeur dans la section "Détail" du panel droit.</summary>
public sealed class RequestDetailLine
{
    public string Label { get; set; }
    public string Value { get; set; }
    public bool IsMono { get; set; }
}
