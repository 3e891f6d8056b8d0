/*
 * Builds the list of reservations that a request can be linked to, for a selection dialog. The
 * constructor snapshots the reservations and requests without nulls. Rebuild then asks
 * RequestLinking.Linkable which candidates qualify and turns each into a LinkCandidateItem row in
 * Items. Rebuild runs on construction and again whenever ShowAllLots changes, keeping the
 * selection when the same reservation is still listed. SelectedReservationId exposes the chosen
 * reservation's id, and only while CanLink holds.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud;

namespace SynthesisCockpit.ViewModels;

/// <summary>
/// One display row, with lot and meta text already filled with "—" for blank values; IsSelected
/// mirrors the dialog's single selection.
/// </summary>
public sealed class LinkCandidateItem : ViewModelBase
{
    public string ReservationId { get; set; }
    public string Number { get; set; }
    public string Lot { get; set; }
    public Brush LotBrush { get; set; }
    public Brush LotSoftBrush { get; set; }
    public string Meta { get; set; }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

public sealed class LinkReservationViewModel : ViewModelBase
{
    private readonly RequestEntry _request;
    private readonly System.Collections.Generic.List<ReservationEntry> _reservations;
    private readonly System.Collections.Generic.List<LinkRequestInfo> _requests;
    /// <summary>
    /// May be null, in which case every row gets null brushes.
    /// </summary>
    private readonly System.Func<string, (Brush, Brush)> _lotBrushes;

    public ObservableCollection<LinkCandidateItem> Items { get; } = new();

    public LinkReservationViewModel(RequestEntry request,
        System.Collections.Generic.IEnumerable<ReservationEntry> serverReservations,
        System.Collections.Generic.IEnumerable<RequestEntry> allRequests,
        System.Func<string, (Brush lot, Brush soft)> lotBrushes)
    {
        _request = request;
        // Null inputs become empty lists, so Rebuild can always enumerate them.
        _reservations = (serverReservations ?? Enumerable.Empty<ReservationEntry>()).Where(r => r != null).ToList();
        // Requests are stored already converted by ToInfo, with their status reduced to a short
        // string.
        _requests = (allRequests ?? Enumerable.Empty<RequestEntry>()).Where(q => q != null).Select(ToInfo).ToList();
        _lotBrushes = lotBrushes;
        Rebuild();
    }

    /// <summary>Lot de la etiqueta (por ser del mismo lote se filtra por él).</summary>
    public string RequestLot => !string.IsNullOrWhiteSpace(_request?.Lot) ? _request.Lot : "—";

    /// <summary>Lote · nivel · dimensiones que se buscan, p. ej. L01 · P02 · 50×30.</summary>
    public string RequestSummary => string.Join(" · ", new[]
    {
        _request?.Lot, _request?.Level, _request?.DesiredDims
    }.Where(s => !string.IsNullOrWhiteSpace(s)).DefaultIfEmpty("—"));

    private bool _showAllLots;
    /// <summary>checkbox: por defecto solo el lote de la etiqueta · marcado: todos.</summary>
    public bool ShowAllLots
    {
        get => _showAllLots;
        // Rebuild runs only when Set reports a real change, so assigning the same value does not
        // reload the list.
        set { if (Set(ref _showAllLots, value)) Rebuild(); }
    }

    private LinkCandidateItem _selectedItem;
    public LinkCandidateItem SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (ReferenceEquals(_selectedItem, value)) return;
            // Clearing the old row's flag first keeps at most one row marked as selected.
            if (_selectedItem != null) _selectedItem.IsSelected = false;
            _selectedItem = value;
            if (_selectedItem != null) _selectedItem.IsSelected = true;
            OnPropertyChanged(nameof(SelectedItem));
            OnPropertyChanged(nameof(CanLink));
        }
    }

    /// <summary>
    /// Rebuild replaces every row object, so a stale selection from an earlier list is not
    /// linkable.
    /// </summary>
    public bool CanLink => _selectedItem != null && Items.Contains(_selectedItem);
    public bool IsEmpty => Items.Count == 0;
    public string EmptyText => ShowAllLots
        ? LocalizationService.GetString("Req_Link_EmptyAll")
        : SafeFormat(LocalizationService.GetString("Req_Link_EmptyLot"), RequestLot);

    /// <summary>GlobalId de la reserva elegida (valor del Link_Reservation al aceptar).</summary>
    public string SelectedReservationId => CanLink ? _selectedItem.ReservationId : null;

    // ---- catálogo ----

    private void Rebuild()
    {
        // Taken before Items.Clear so the same reservation can be selected again after the list is
        // rebuilt.
        var keep = _selectedItem?.ReservationId;
        var candidates = RequestLinking.Linkable(
            _reservations.Select(r => new LinkCandidate
            {
                ReservationId = r.Uid,
                LotCode = r.Lot,
                IsDeleted = r.Status?.Be == BeStatus.Deleted
            }),
            _request?.Lot, _requests, _request?.Uid, _showAllLots);

        // Keyed case-insensitively, and the first reservation wins for duplicate ids; entries with
        // an empty Uid are left out.
        var byUid = _reservations.Where(r => !string.IsNullOrEmpty(r.Uid))
            .GroupBy(r => r.Uid, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

        Items.Clear();
        foreach (var c in candidates)
        {
            // Candidates whose id has no reservation here, such as an empty Uid, produce no row.
            if (!byUid.TryGetValue(c.ReservationId, out var r)) continue;
            var (lotBrush, softBrush) = _lotBrushes != null ? _lotBrushes(r.Lot) : (null, null);
            // For example, Level "P02", no HostType and DisplayDimension "—" give the meta text
            // "P02".
            var meta = string.Join(" · ", new[] { r.Level, r.HostType,
                    r.DisplayDimension == "—" ? null : r.DisplayDimension }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            Items.Add(new LinkCandidateItem
            {
                ReservationId = r.Uid,
                Number = !string.IsNullOrWhiteSpace(r.Number) ? r.Number : LocalizationService.GetString("Req_Link_NoNumber"),
                Lot = string.IsNullOrWhiteSpace(r.Lot) ? "—" : r.Lot,
                LotBrush = lotBrush,
                LotSoftBrush = softBrush,
                Meta = meta.Length > 0 ? meta : "—"
            });
        }

        var keepItem = keep == null ? null
            : Items.FirstOrDefault(i => string.Equals(i.ReservationId, keep, System.StringComparison.OrdinalIgnoreCase));
        // Clearing the field first means the setter does not touch the discarded row. When
        // keepItem is null the setter returns early without notifying, which is why CanLink is
        // raised below.
        _selectedItem = null;
        SelectedItem = keepItem;
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(CanLink));
    }

    /// <summary>
    /// Any status other than the three listed, including unknown values, maps to "open".
    /// </summary>
    internal static LinkRequestInfo ToInfo(RequestEntry q) => new()
    {
        RequestId = q.Uid,
        Type = q.Type,
        Status = q.Status switch
        {
            RequestStatus.Materialized => "materialized",
            RequestStatus.ApprovedBySyn => "processed",
            RequestStatus.RejectedBySyn => "refused",
            _ => "open"
        },
        ReservationId = q.ReservationId
    };

    /// <summary>
    /// A localized template with malformed placeholders is shown unformatted instead of throwing.
    /// </summary>
    private static string SafeFormat(string template, object arg)
    {
        try { return string.Format(template, arg); }
        catch (System.FormatException) { return template; }
    }
}
