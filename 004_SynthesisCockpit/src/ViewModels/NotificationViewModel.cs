/*
 * Feeds the bell list and its unread count from one of two sources. Load copies the model's
 * notification log, newest first. For cloud projects, LoadAsync replaces the items with the last
 * week's server events by other users, marking as read those not newer than the stored per-project
 * seen stamp. Both bump a generation counter, so a server answer that arrives after a later load
 * is dropped. BellCount is only ever set from the items' IsRead flags, and MarkAllRead stores the
 * current UTC time as the new cloud seen stamp.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// The bell: a local project shows the .opn notification log; a cloud project shows the
    /// project events of the last week made by others. The count is what was not yet seen
    /// (cloud: newer than the last "mark all read", kept per project in the UI settings).
    /// </summary>
    public sealed class NotificationViewModel : ViewModelBase
    {
        private const int CloudWindowDays = 7;
        private OpeningModel _model;
        /// <summary>
        /// Generation of the latest load; an awaited LoadAsync applies its result only if this has
        /// not moved since it started.
        /// </summary>
        private int _gen;

        public ObservableCollection<NotificationRecord> Items { get; } = new ObservableCollection<NotificationRecord>();

        public ICommand MarkAllReadCommand { get; }
        public ICommand OpenCommand { get; }

        public NotificationViewModel()
        {
            // BellCount changes only through RecomputeBellCount, so this command's state follows
            // the last recompute.
            MarkAllReadCommand = new RelayCommand(MarkAllRead, () => BellCount > 0);
            OpenCommand = new RelayCommand<NotificationRecord>(n =>
            {
                if (n == null) return;
                // Only this item is marked read; the cloud seen stamp is not moved here, so the
                // next LoadAsync derives IsRead again from the stamp.
                n.IsRead = true;
                RecomputeBellCount();
                if (!string.IsNullOrEmpty(n.RsvUid)) MainViewModel.Instance?.ReservationListVM.FocusReservation(n.RsvUid);
            });
        }

        private int _bellCount;
        public int BellCount { get => _bellCount; private set => Set(ref _bellCount, value); }
        public bool IsEmpty => Items.Count == 0;

        public void Load(OpeningModel model)
        {
            _model = model;
            // Bumping the generation makes any pending LoadAsync discard its answer instead of
            // overwriting this log.
            _gen++;
            Items.Clear();
            // A null model or log gives an empty list; records are ordered by SentAt, newest
            // first.
            foreach (var n in (model?.NotificationsLog ?? new List<NotificationRecord>()).OrderByDescending(n => n.SentAt))
                Items.Add(n);
            RecomputeBellCount();
        }

        /// <summary>Cloud projects: reads the recent events from the server.</summary>
        public async void LoadAsync()
        {
            // Local projects and uninitialized cloud services return at once and leave the current
            // items untouched.
            if (!CloudSession.IsCloudProject || !CloudServices.IsInitialized) return;
            int gen = ++_gen;
            var pid = CloudSession.CurrentProjectId;
            // The lower bound is sent as a round-trip ISO 8601 UTC string, seven days before now.
            var since = DateTime.UtcNow.AddDays(-CloudWindowDays).ToString("o", CultureInfo.InvariantCulture);
            try
            {
                var res = await CloudServices.Api.ListProjectEventsAsync(pid, since);
                // Example: a LoadAsync taken as generation 3 is still awaiting when Load moves
                // _gen to 4, so 3 != 4 and the answer is ignored. A failed or null result also
                // keeps the current items.
                if (gen != _gen || res == null || !res.Ok) return;
                var me = CloudServices.Auth?.CurrentUser?.Id;
                var seen = SeenStamp(pid);
                Items.Clear();
                // The current user's own events are left out by a case-insensitive id comparison.
                // Events without a time sort last as DateTime.MinValue.
                foreach (var e in (res.Value.Events ?? new List<ScEvent>())
                             .Where(e => !string.Equals(e.ActorId, me, StringComparison.OrdinalIgnoreCase))
                             .OrderByDescending(e => e.CreatedAt ?? DateTime.MinValue))
                {
                    // A null actor id is looked up as an empty key; an unknown actor leaves SentBy
                    // null.
                    res.Value.Actors.TryGetValue(e.ActorId ?? "", out var actor);
                    // An event counts as read only if it has a time not after the seen stamp. With
                    // no stored stamp (MinValue), every timed event shows as unread.
                    Items.Add(new NotificationRecord
                    {
                        Uid = e.Id.ToString(CultureInfo.InvariantCulture),
                        EventType = e.Type,
                        Title = EventTypeLabelConverter.Label(e.Type),
                        Body = e.DetailText,
                        SentAt = e.CreatedAt ?? DateTime.MinValue,
                        SentBy = actor,
                        RsvUid = e.ReservationId,
                        IsUrgent = string.Equals(e.Severity, "high", StringComparison.OrdinalIgnoreCase),
                        IsRead = e.CreatedAt.HasValue && e.CreatedAt.Value <= seen,
                    });
                }
                RecomputeBellCount();
            }
            catch (Exception ex) { LogService.Warning("Notifications load failed: {Message}", ex.Message); }
        }

        public void RecomputeBellCount()
        {
            // The unread count is recomputed from scratch, and IsEmpty is signalled here because
            // every item change passes through this method.
            BellCount = Items.Count(n => !n.IsRead);
            OnPropertyChanged(nameof(IsEmpty));
        }

        private void MarkAllRead()
        {
            foreach (var n in Items) n.IsRead = true;
            // Cloud projects persist the current UTC time as the seen stamp, so everything up to
            // now stays read after the next LoadAsync. Local projects change only the in-memory
            // flags.
            if (CloudSession.IsCloudProject)
                UiSettingsStore.Set(SeenKey(CloudSession.CurrentProjectId), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            RecomputeBellCount();
            // Removing and re-adding the same items raises collection changes, so bound views
            // redraw each row with its new read state.
            var items = Items.ToList();
            Items.Clear();
            foreach (var n in items) Items.Add(n);
        }

        private static string SeenKey(string projectId) => "synthesis.bellSeen." + projectId;

        /// <summary>
        /// A missing or unparsable stamp yields MinValue, so nothing counts as seen. The flags read
        /// the text as UTC, matching the UTC round-trip value MarkAllRead writes.
        /// </summary>
        private static DateTime SeenStamp(string projectId)
            => DateTime.TryParse(UiSettingsStore.Get(SeenKey(projectId)), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;
    }
}
