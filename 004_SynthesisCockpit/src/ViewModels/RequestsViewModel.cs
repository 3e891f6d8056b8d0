/*
 * Lists the loaded model's requests as row view models, newest first, and runs the review actions
 * on the selected row. Refresh rebuilds every row from the model and reselects the row with the
 * same uid, which is how status changes become visible. Local projects approve and reject through
 * RequestMigrationService. Cloud projects refuse or link through the server API, and only on
 * success update the entry's status, review time and comment or reservation in memory before
 * refreshing. Command availability depends on the selected row being pending and on the cloud
 * session mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Requests;
using SynthesisCockpit.ViewModels.Discussion;
using SynthesisCockpit.Views;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// The requests tab (SYN): the model's requests, newest first. A local request is approved
    /// (moved into the reservation workset) or rejected with a comment; a cloud request is
    /// linked to the reservation that answers it or refused.
    /// </summary>
    public sealed class RequestsViewModel : ViewModelBase
    {
        private OpeningModel _model;

        public ObservableCollection<RequestRowViewModel> Rows { get; } = new ObservableCollection<RequestRowViewModel>();

        public ICommand ApproveCommand { get; }
        public ICommand RejectCommand { get; }
        public ICommand LinkCommand { get; }
        public ICommand OpenReservationCommand { get; }

        /// <summary>Opens a reservation in the reservations tab (its uid).</summary>
        public Action<string> OpenReservationRequested { get; set; }

        public RequestsViewModel()
        {
            // Approve exists only for local projects, reject for both, and link only for cloud
            // projects in the SYN role.
            ApproveCommand = new RelayCommand(Approve, () => Selected?.IsPending == true && !CloudSession.IsCloudProject);
            RejectCommand = new RelayCommand(Reject, () => Selected?.IsPending == true);
            LinkCommand = new RelayCommand(Link, () => Selected?.IsPending == true && CloudSession.IsCloudProject && CloudSession.IsSyn);
            // The can-execute check requires a reservation link, which guarantees Selected is
            // non-null when the action runs.
            OpenReservationCommand = new RelayCommand(() => OpenReservationRequested?.Invoke(Selected.Entry.ReservationId),
                () => Selected?.HasReservationLink == true);
        }

        private RequestRowViewModel _selected;
        public RequestRowViewModel Selected
        {
            get => _selected;
            set
            {
                if (_selected != null) _selected.IsSelected = false;
                if (!Set(ref _selected, value)) return;
                if (value != null) value.IsSelected = true;
            }
        }

        /// <summary>
        /// Computed on each read; Refresh raises its change after rebuilding the rows.
        /// </summary>
        public int PendingCount => Rows.Count(r => r.IsPending);
        public bool IsEmpty => Rows.Count == 0;

        public void Load(OpeningModel model)
        {
            _model = model;
            // Clearing the selection first stops Refresh from carrying a same-uid row over from
            // the previous model.
            Selected = null;
            Refresh();
        }

        public void Refresh()
        {
            // Rows are rebuilt as new objects, so the selection is remembered by uid rather than
            // by reference.
            var keep = _selected?.Uid;
            Rows.Clear();
            foreach (var q in (_model?.Requests ?? new List<RequestEntry>()).OrderByDescending(q => q.RequestedAt))
                Rows.Add(BuildRow(q));
            // If the kept uid is gone, or nothing was selected, the selection becomes null.
            Selected = Rows.FirstOrDefault(r => r.Uid == keep);
            OnPropertyChanged(nameof(PendingCount));
            OnPropertyChanged(nameof(IsEmpty));
        }

        /// <summary>Selects a request; false when the model lacks it.</summary>
        public bool FocusRequest(string requestId)
        {
            // The id is compared case-insensitively against the row uids.
            var row = Rows.FirstOrDefault(r => string.Equals(r.Uid, requestId, StringComparison.OrdinalIgnoreCase));
            if (row == null) return false;
            Selected = row;
            return true;
        }

        private RequestRowViewModel BuildRow(RequestEntry q)
        {
            // The requester is looked up by RequestedBy, falling back to AuthorId. The displayed
            // name then falls back to the raw id, and finally to "?", and the avatar key uses the
            // user id or that name.
            var user = _model?.Users?.FirstOrDefault(u => string.Equals(u.Id, q.RequestedBy ?? q.AuthorId, StringComparison.OrdinalIgnoreCase));
            var name = user?.Name ?? q.RequestedBy ?? q.AuthorId ?? "?";
            var (lot, soft) = LotBrushes(q.Lot);
            // Meta joins only the non-blank level, host type and dimensions with " · ". For
            // example, level "N1", an empty host type and dims "20x30" give "N1 · 20x30".
            var row = new RequestRowViewModel(q, new AvatarViewModel(PermissionService.ComputeInitials(name), name, user?.Id ?? name), lot, soft)
            {
                StatusLabel = q.StatusFr,
                TypeLabel = q.IsNewReservation ? Tr("Req_Type_New", "Nouvelle réservation") : Tr("Req_Type_Modify", "Modification"),
                Meta = string.Join(" · ", new[] { q.Level, q.HostType, q.DesiredDims }.Where(s => !string.IsNullOrWhiteSpace(s))),
                RequesterName = name,
                AgeLabel = HomeProjectsViewModel.RelativeTime(q.RequestedAt),
                Reservation = _model?.Reservations?.FirstOrDefault(r => string.Equals(r.Uid, q.ReservationId, StringComparison.OrdinalIgnoreCase)),
            };
            // The number comes from the reservation found in the model, so it stays null when the
            // linked reservation is absent.
            row.ReservationNumber = row.Reservation?.Number;
            return row;
        }

        private (Brush, Brush) LotBrushes(string lotCode)
        {
            // The lot's own color from the model wins; otherwise the palette derives a color from
            // the lot code, with a null code treated as empty.
            var hex = _model?.Lots?.FirstOrDefault(l => string.Equals(l.Code, lotCode, StringComparison.OrdinalIgnoreCase))?.ColorHex
                      ?? MemberColorPalette.HexForKey(lotCode ?? "");
            // Any conversion failure falls back to a gray main brush and a transparent soft brush.
            try
            {
                // The hex text is accepted with or without its leading '#'.
                var c = (Color)ColorConverter.ConvertFromString(hex.StartsWith("#") ? hex : "#" + hex);
                var b = new SolidColorBrush(c); b.Freeze();
                // The soft brush keeps the lot color at alpha 0x33 (51 of 255, about 20% opacity).
                // Both brushes are frozen so they can be shared across bindings.
                var s = new SolidColorBrush(Color.FromArgb(0x33, c.R, c.G, c.B)); s.Freeze();
                return (b, s);
            }
            catch { return (Brushes.Gray, Brushes.Transparent); }
        }

        private void Approve()
        {
            var q = _selected?.Entry;
            if (q == null || _model == null) return;
            new RequestMigrationService().Approve(q, _model);
        }

        private void Reject()
        {
            var q = _selected?.Entry;
            if (q == null || _model == null) return;
            var dlg = new RejectionCommentDialog();
            // A cancelled dialog or a blank comment stops here without touching the request.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Comment)) return;
            // A cloud refusal runs without being awaited and updates the row only when the server
            // answers; a local rejection runs at once.
            if (CloudSession.IsCloudProject) _ = RefuseAsync(q, dlg.Comment);
            else new RequestMigrationService().Reject(q, _model, dlg.Comment);
        }

        /// <summary>Cloud: picks the reservation that answers the request and records the link.</summary>
        private void Link()
        {
            var q = _selected?.Entry;
            if (q == null || _model == null) return;
            // LotBrushes is passed as a delegate so the dialog colors lots exactly as the rows do.
            var vm = new LinkReservationViewModel(q, _model.Reservations, _model.Requests, LotBrushes);
            var dlg = new LinkReservationDialog(vm) { Owner = MainPanel.Current };
            // Nothing is sent unless the dialog is confirmed with a reservation picked.
            if (dlg.ShowDialog() != true || vm.SelectedReservationId == null) return;
            _ = MaterializeAsync(q, vm.SelectedReservationId);
        }

        private async Task RefuseAsync(RequestEntry q, string reason)
        {
            var res = await CloudServices.Api.RefuseRequestAsync(CloudSession.CurrentProjectId, q.Uid, reason);
            // On failure the mapped error is shown as a warning and the entry keeps its previous
            // state.
            if (!res.Ok) { MainViewModel.Info(CloudProjectFlows.MapCloudError(res.Error), warning: true); return; }
            // The in-memory entry is updated to match the server, then Refresh redraws the rows
            // with the new status.
            q.Status = RequestStatus.RejectedBySyn;
            q.RejectionComment = reason;
            q.ReviewedAt = DateTime.UtcNow;
            Refresh();
        }

        private async Task MaterializeAsync(RequestEntry q, string reservationId)
        {
            var res = await CloudServices.Api.MaterializeRequestAsync(CloudSession.CurrentProjectId, q.Uid, reservationId);
            if (!res.Ok) { MainViewModel.Info(CloudProjectFlows.MapCloudError(res.Error), warning: true); return; }
            // The chosen reservation id is stored on the request, so the rebuilt row can resolve
            // its reservation and number.
            q.Status = RequestStatus.Materialized;
            q.ReservationId = reservationId;
            q.ReviewedAt = DateTime.UtcNow;
            Refresh();
        }

        private static string Tr(string key, string fallback)
        {
            var s = LocalizationService.GetString(key);
            // An empty result or one equal to the key is treated as a missing translation and
            // replaced by the French fallback text.
            return string.IsNullOrEmpty(s) || s == key ? fallback : s;
        }
    }
}
