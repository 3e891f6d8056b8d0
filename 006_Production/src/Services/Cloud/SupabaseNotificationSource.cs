/*
 * Builds the notification list for the signed-in account from cloud event rows, and keeps that
 * account's read state in a local JSON marker file. GetAsync reads the entitled organisations,
 * then the most recent events in them, then the topics, sessions and status catalogues those
 * events point to, and hands all of it with the marker to NotificationsFromEvents.Build. The ids
 * and times it returns are remembered per user as the last shown window. MarkReadAsync later folds
 * newly read ids into the marker against that window and raises Changed. The remembered window and
 * the marker file are both accessed under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;
using Serilog;

namespace Production.Services.Cloud
{
    /// <summary>
    /// Holds per-instance state, the last shown window, so marking read depends on a prior GetAsync
    /// on the same instance.
    /// </summary>
    public sealed class SupabaseNotificationSource : INotificationSource
    {
        private const string EntitledOrgsRpc = "rpc/sqm_entitled_orgs";
        /// <summary>
        /// Caps how many of the newest events are read, and so how many notifications can be shown
        /// at once.
        /// </summary>
        private const int WindowSize = 200;
        /// <summary>
        /// Ids are sent in the URL filter, so lookups are split into requests of at most this many
        /// ids.
        /// </summary>
        private const int IdsPerRequest = 100;

        private readonly SupabaseBcfClient _client;
        private readonly SupabaseBcfDefinitionsSource _definitions;
        private readonly string _markerRoot;
        /// <summary>
        /// Guards _lastWindow and every read-modify-write of the marker file.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Null until the first GetAsync finishes; afterwards the user and the (id, time) pairs of
        /// the list last returned, or an empty list.
        /// </summary>
        private (Guid UserId, IReadOnlyList<(Guid Id, DateTimeOffset OccurredAt)> Ids)? _lastWindow;

        internal SupabaseNotificationSource(SupabaseBcfClient client, SupabaseBcfDefinitionsSource definitions)
            : this(client, definitions, DefaultMarkerRoot)
        {
        }

        internal SupabaseNotificationSource(SupabaseBcfClient client, SupabaseBcfDefinitionsSource definitions, string markerRoot)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _definitions = definitions ?? throw new ArgumentNullException(nameof(definitions));
            // A custom marker root lets the marker files live somewhere other than the default
            // folder.
            _markerRoot = markerRoot ?? throw new ArgumentNullException(nameof(markerRoot));
        }

        #region INotificationSource
        public event EventHandler? Changed;

        /// <summary>
        /// One subfolder per user id is created beneath this root by MarkerPathFor.
        /// </summary>
        public static string DefaultMarkerRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Lordador", "Production");

        public async Task<IReadOnlyList<ProductionNotification>> GetAsync(CancellationToken ct)
        {
            // An empty id means no session; the current user is passed to Build, so there is no
            // meaningful list without it.
            Guid me = _client.CurrentUserId;
            if (me == Guid.Empty)
                throw new SupabaseReadException(SupabaseReadExceptionKind.Offline,
                    "GetAsync: pas de session — la cloche ne peut pas distinguer les gestes d'autrui");

            IReadOnlyList<Guid> entitled = await ReadEntitledOrgsAsync(ct).ConfigureAwait(false);
            if (entitled.Count == 0)
            {
                // Remembering an empty window still records the user, so a later MarkReadAsync
                // passes the account check and stores ids without folding.
                Remember(me, Array.Empty<(Guid, DateTimeOffset)>());
                return Array.Empty<ProductionNotification>();
            }

            IReadOnlyList<JObject> events = await ReadWindowAsync(entitled, ct).ConfigureAwait(false);
            if (events.Count == 0)
            {
                Remember(me, Array.Empty<(Guid, DateTimeOffset)>());
                return Array.Empty<ProductionNotification>();
            }

            // Topics and status catalogues are both derived from the same event rows and are
            // fetched one after the other.
            IReadOnlyDictionary<Guid, BcfEventTopicInfo> topics = await ReadTopicsAsync(events, ct).ConfigureAwait(false);
            IReadOnlyDictionary<Guid, IReadOnlyList<BcfStatusDefinition>> statuses = await ReadStatusCataloguesAsync(events, ct).ConfigureAwait(false);

            (DateTimeOffset? upTo, IReadOnlyCollection<Guid> readIds) marker;
            // Only the file read is locked, so it cannot interleave with MarkReadAsync's
            // read-modify-write of the same marker.
            lock (_gate) marker = ReadMarker(me);

            IReadOnlyList<ProductionNotification> result = NotificationsFromEvents.Build(events, me, marker.upTo,
                new NotificationContext
                {
                    ReadIds = marker.readIds,
                    TopicsById = topics,
                    StatusDefinitionsByOrg = statuses,
                    EntitledOrgIds = entitled,
                });
            // The window is taken from the built result, not the raw events, so MarkReadAsync
            // folds against exactly what was shown.
            Remember(me, result.Select(n => (n.Id, n.OccurredAt)).ToList());
            return result;
        }

        public Task MarkReadAsync(Guid[] ids, CancellationToken ct)
        {
            Guid me = _client.CurrentUserId;
            // A call with nothing to mark returns without touching the marker or raising Changed.
            if (me == Guid.Empty || ids == null || ids.Length == 0)
                return Task.CompletedTask;

            lock (_gate)
            {
                // The ids came from a list built for another account, so they are dropped rather
                // than written into the current account's marker.
                if (_lastWindow is { } shown && shown.UserId != me)
                {
                    Log.Warning("SupabaseNotificationSource: « marquer lu » ignoré — la liste affichée avait été construite " +
                                "pour un autre compte ({Window} ≠ {Current}).", shown.UserId, me);
                    return Task.CompletedTask;
                }

                (DateTimeOffset? upTo, IReadOnlyCollection<Guid> readIds) marker = ReadMarker(me);
                // The set collapses duplicates both in the file and in the incoming ids.
                HashSet<Guid> read = new HashSet<Guid>(marker.readIds);

                bool grew = false;
                foreach (Guid id in ids)
                    if (id != Guid.Empty && read.Add(id)) grew = true;
                // When every id was empty or already read, nothing is written and Changed is not
                // raised.
                if (!grew)
                    return Task.CompletedTask;

                DateTimeOffset? upTo = marker.upTo;
                // Null when GetAsync has not yet completed; the ids are then stored as given, with
                // no folding or trimming.
                IReadOnlyList<(Guid Id, DateTimeOffset OccurredAt)>? window = _lastWindow?.Ids;
                if (window != null && window.Count > 0)
                {
                    // Example: window A at 10:00, B at 10:05, bound 09:00. Marking A leaves B
                    // neither read nor covered, so the else branch keeps {A}. Marking B then
                    // satisfies every item, the bound becomes 10:05 and the id list is emptied.
                    if (window.All(w => w.Id == Guid.Empty
                                        || read.Contains(w.Id)
                                        || NotificationsFromEvents.CoveredByBound(w.OccurredAt, upTo)))
                    {
                        DateTimeOffset windowNewest = window.Max(w => w.OccurredAt);
                        // The bound only moves forward; an older window never lowers it.
                        if (!upTo.HasValue || windowNewest > upTo.Value)
                            upTo = windowNewest;
                        // Once the bound reaches the newest shown item, individual ids are dropped
                        // and the file stays small.
                        read.Clear();
                    }
                    else
                    {
                        // Ids no longer in the shown window are discarded, so the stored list
                        // never exceeds the window's size.
                        read.IntersectWith(window.Select(w => w.Id));
                    }
                }

                WriteMarker(me, upTo, read);
            }

            // Raised after leaving the lock, and also when WriteMarker logged an I/O failure
            // instead of writing.
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
        #endregion

        #region Lectures
        /// <summary>
        /// Les organisations auxquelles le titulaire a droit (<c>rpc/sqm_entitled_orgs</c>).
        /// </summary>
        private async Task<IReadOnlyList<Guid>> ReadEntitledOrgsAsync(CancellationToken ct)
        {
            // GetAllAsync returns every row, not just the first page, so large entitlements are
            // not cut short.
            IReadOnlyList<JObject> rows = await ReadAllAsync(EntitledOrgsRpc, "ReadEntitledOrgsAsync", ct).ConfigureAwait(false);
            // An organisation listed twice counts once, and rows with an empty or malformed org_id
            // are skipped.
            return DistinctGuids(rows, "org_id");
        }

        /// <summary>Les <see cref="WindowSize"/> événements les plus récents du périmètre.</summary>
        private async Task<IReadOnlyList<JObject>> ReadWindowAsync(IReadOnlyList<Guid> entitledOrgIds, CancellationToken ct)
        {
            // Le tri est explicite ET départagé (created_at, id).
            string path = "sqm_bcf_event"
                        + "?select=id,org_id,topic_id,kind,to_value,to_name,actor_id,actor_name,origin,created_at"
                        + "&org_id=in.(" + Join(entitledOrgIds) + ")"
                        + "&order=created_at.desc,id.desc"
                        + "&limit=" + WindowSize.ToString(CultureInfo.InvariantCulture);

            (int status, JToken body) = await _client.GetAsync(path, ct).ConfigureAwait(false);
            IReadOnlyList<JObject> rows = PostgrestVerdict.RowsOrThrow(status, body, "GetAsync");
            // A full window means older events in the scope are not shown; it is logged at debug
            // level only.
            if (rows.Count >= WindowSize)
                Log.Debug("SupabaseNotificationSource: fenêtre de {Window} événements pleine — l'activité plus ancienne " +
                    "n'est pas montrée (choix, pas une troncature).", WindowSize);
            return rows;
        }

        /// <summary>
        /// La référence et le titre du <strong>topic</strong> de chaque événement, sa <strong>session</strong>
        /// (<c>sqm_bcf</c>) et le <strong>projet</strong> de celle-ci.
        /// </summary>
        private async Task<IReadOnlyDictionary<Guid, BcfEventTopicInfo>> ReadTopicsAsync(IReadOnlyList<JObject> events, CancellationToken ct)
        {
            // Events without a topic contribute nothing here, and several events on one topic need
            // a single lookup.
            IReadOnlyList<Guid> topicIds = DistinctGuids(events, "topic_id");
            var result = new Dictionary<Guid, BcfEventTopicInfo>();
            if (topicIds.Count == 0)
                return result;

            IReadOnlyList<JObject> topics = await ReadByIdsAsync("sqm_bcf_topic", topicIds, "id,ref_no,title,bcf_id", "ReadTopicsAsync", ct).ConfigureAwait(false);
            if (topics.Count == 0)
                return result;

            // La session de chaque topic donne son projet.
            IReadOnlyList<Guid> sessionIds = DistinctGuids(topics, "bcf_id");
            var projectOfSession = new Dictionary<Guid, Guid>();
            if (sessionIds.Count > 0)
            {
                // Project ids come from the session rows, so a second round of lookups follows the
                // topic lookup.
                IReadOnlyList<JObject> sessions = await ReadByIdsAsync("sqm_bcf", sessionIds, "id,project_id", "ReadTopicsAsync", ct).ConfigureAwait(false);
                foreach (JObject session in sessions)
                {
                    Guid sessionId = BcfRowCodec.GuidOf(session, "id");
                    // A session row with no usable id cannot be matched to a topic and is skipped.
                    if (sessionId != Guid.Empty)
                        projectOfSession[sessionId] = BcfRowCodec.GuidOf(session, "project_id");
                }
            }

            foreach (JObject topic in topics)
            {
                Guid id = BcfRowCodec.GuidOf(topic, "id");
                // A topic row with no usable id is left out, so notifications on it find no entry
                // in the dictionary.
                if (id == Guid.Empty)
                    continue;
                Guid sessionId = BcfRowCodec.GuidOf(topic, "bcf_id");
                // SessionId may be empty, and ProjectId is empty when the session row was not
                // returned.
                result[id] = new BcfEventTopicInfo
                {
                    Ref = BcfRowCodec.RefOf(topic),
                    Title = topic["title"]?.Value<string>(),
                    SessionId = sessionId,
                    ProjectId = projectOfSession.TryGetValue(sessionId, out Guid p) ? p : Guid.Empty,
                };
            }
            return result;
        }

        /// <summary>
        /// Le catalogue de statuts de chaque organisation <strong>dont un événement porte un changement de
        /// statut</strong> — et de celles-là seulement.
        /// </summary>
        /// <remarks>
        /// Un catalogue illisible est journalisé et omis : les changements de statut de cette organisation
        /// ne nommeront pas le nouveau statut.
        /// </remarks>
        private async Task<IReadOnlyDictionary<Guid, IReadOnlyList<BcfStatusDefinition>>> ReadStatusCataloguesAsync(
            IReadOnlyList<JObject> events, CancellationToken ct)
        {
            // Example: two status changes in organisation X and one other event in Y read only X's
            // catalogue, once.
            var orgs = events
                .Where(e => BcfEventKinds.Parse(e["kind"]?.Value<string>()) == BcfEventKind.StatusChanged)
                .Select(e => BcfRowCodec.GuidOf(e, "org_id"))
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            var byOrg = new Dictionary<Guid, IReadOnlyList<BcfStatusDefinition>>();
            foreach (Guid orgId in orgs)
            {
                try
                {
                    byOrg[orgId] = await _definitions.GetStatusDefinitionsAsync(orgId, ct).ConfigureAwait(false);
                }
                catch (SupabaseReadException ex)
                {
                    Log.Warning(ex, "SupabaseNotificationSource: catalogue de statuts illisible pour " +
                        "l'organisation {Org} — ses changements de statut ne nommeront pas le nouveau " +
                        "statut.", orgId);
                }
            }
            return byOrg;
        }

        /// <summary>
        /// TOUTES les lignes de <paramref name="path"/>, paginées en interne.
        /// </summary>
        private async Task<IReadOnlyList<JObject>> ReadAllAsync(string path, string what, CancellationToken ct)
        {
            (int status, JToken body) = await _client.GetAllAsync(path, ct).ConfigureAwait(false);
            return PostgrestVerdict.RowsOrThrow(status, body, what);
        }

        private async Task<IReadOnlyList<JObject>> ReadByIdsAsync(string table, IReadOnlyList<Guid> ids,
            string select, string what, CancellationToken ct)
        {
            var rows = new List<JObject>();
            // Example: 250 ids make three requests of 100, 100 and 50 ids; an empty list makes
            // none and returns no rows.
            for (int offset = 0; offset < ids.Count; offset += IdsPerRequest)
            {
                List<Guid> chunk = ids.Skip(offset).Take(IdsPerRequest).ToList();
                IReadOnlyList<JObject> part = await ReadAllAsync(
                    table + "?id=in.(" + Join(chunk) + ")&select=" + select, what, ct).ConfigureAwait(false);
                rows.AddRange(part);
            }
            return rows;
        }

        /// <summary>Identifiants distincts lus dans la colonne <paramref name="field"/>, ignorés si malformés ou nuls.</summary>
        private static IReadOnlyList<Guid> DistinctGuids(IReadOnlyList<JObject> rows, string field) =>
            rows.Select(r => BcfRowCodec.GuidOf(r, field)).Where(g => g != Guid.Empty).Distinct().ToList();

        /// <summary>Liste PostgREST <c>(id,id,…)</c>.</summary>
        private static string Join(IReadOnlyList<Guid> ids) =>
            string.Join(",", ids.Select(g => g.ToString("D")));
        #endregion

        #region Marqueur de lecture
        private void Remember(Guid userId, IReadOnlyList<(Guid Id, DateTimeOffset OccurredAt)> window)
        {
            lock (_gate)
                _lastWindow = (userId, window);
        }

        private string MarkerPathFor(Guid userId) =>
            Path.Combine(_markerRoot, userId.ToString("D"), "read-marker.json");

        /// <summary>
        /// Le dernier marqueur écrit. Illisible : <strong>direction sûre</strong> — tout est considéré
        /// <em>non lu</em>.
        /// </summary>
        private (DateTimeOffset? UpTo, IReadOnlyCollection<Guid> ReadIds) ReadMarker(Guid userId)
        {
            try
            {
                string path = MarkerPathFor(userId);
                // No file yet means nothing has been marked read: no bound and no ids.
                if (!File.Exists(path))
                    return (null, Array.Empty<Guid>());

                JObject root;
                // Date parsing is off, so readUpTo stays a raw string and its offset is parsed
                // explicitly below.
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None })
                    root = JObject.Load(reader);
                DateTimeOffset? upTo = null;
                // A missing or unparseable bound becomes null while the stored ids are still used.
                if (!string.IsNullOrWhiteSpace((string?)root["readUpTo"])
                    && DateTimeOffset.TryParse((string)root["readUpTo"]!, CultureInfo.InvariantCulture,
                                               DateTimeStyles.RoundtripKind, out DateTimeOffset parsed))
                    upTo = parsed;

                // A missing array gives an empty list, and entries that are blank or not GUIDs are
                // dropped one by one.
                var readIds = (root["readIds"] as JArray)?
                    .Select(t => t.Value<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => Guid.TryParse(s, out Guid g) ? g : Guid.Empty)
                    .Where(g => g != Guid.Empty)
                    .ToList() ?? new List<Guid>();

                return (upTo, readIds);
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, falls back to everything unread rather
                // than hiding notifications.
                Log.Warning(ex, "SupabaseNotificationSource: borne de lecture illisible — tout est considéré non lu (direction sûre).");
                return (null, Array.Empty<Guid>());
            }
        }

        private void WriteMarker(Guid userId, DateTimeOffset? upTo, IEnumerable<Guid> readIds)
        {
            string path = MarkerPathFor(userId);
            try
            {
                // The per-user folder may not exist yet on the first write.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var root = new JObject
                {
                    ["readUpTo"] = upTo?.ToString("o", CultureInfo.InvariantCulture),
                    ["readIds"] = new JArray(readIds.Select(g => g.ToString("D")).ToArray()),
                };
                File.WriteAllText(path, root.ToString(Formatting.None));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "SupabaseNotificationSource: borne de lecture non enregistrée ({Path}).", path);
            }
        }
        #endregion
    }
}
