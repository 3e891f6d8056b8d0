namespace Production.Services.Cloud;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Serilog;
using Production.Models;
using Production.Services.Data;

/// <summary>
/// Cache disque PAR UTILISATEUR des seules DONNÉES DE LECTURE (sessions et sujets), à
/// l'emplacement <c>%APPDATA%\Lordador\Production\&lt;user-id&gt;\cache\&lt;project-id&gt;.json</c>.
/// Il sert de repli hors ligne.
///
/// CHAQUE ÉCRITURE REMPLACE SA PAGE : les sessions d'un projet, ou les sujets d'un BCF.
///
/// ISOLATION : partagé par tous les comptes d'un POSTE, un instantané sans utilisateur
/// le laisserait voir à quiconque. Il est donc indexé par l'utilisateur authentifié.
/// </summary>
internal sealed class ProjectCache
{
    /// <summary>
    /// A single lock shared across instances serialises every read and write of the cache files in
    /// the process.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Une seule langue de sérialisation : InvariantCulture, sinon un poste en allemand n'écrit pas la même date.</summary>
    private static readonly JsonSerializerSettings Json = new()
    {
        DateParseHandling = DateParseHandling.None,
        DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
        Culture = CultureInfo.InvariantCulture,
        Formatting = Formatting.None,
    };

    private readonly string _root;
    private readonly Guid _userId;
    private readonly IClock _clock;

    public ProjectCache(string root, Guid userId, IClock? clock = null)
    {
        // Rejecting an empty user id here keeps every file under a per-user folder.
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("racine vide", nameof(root));
        if (userId == Guid.Empty)
            throw new ArgumentException("un instantané sans utilisateur serait partagé par tous les comptes du poste", nameof(userId));
        _root = root;
        _userId = userId;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>Racine du cache sur ce poste.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lordador", "Production");

    /// <summary>
    /// Cache de l'utilisateur sous <see cref="DefaultRoot"/>, ou <c>null</c> sans
    /// utilisateur (<see cref="Guid.Empty"/>) : rien n'est alors jamais servi.
    /// </summary>
    public static ProjectCache? ForUser(Guid userId)
        => userId == Guid.Empty
            ? null
            : new ProjectCache(DefaultRoot, userId);

    /// <summary>
    /// Faut-il servir l'instantané en repli d'un échec réseau ? Seulement lorsque la
    /// lecture a échoué hors ligne et que l'appelant n'a pas annulé — hors-ligne ≠ 403
    /// ≠ 500 ≠ 404. Fonction pure, partagée par toutes les vues hors ligne.
    /// </summary>
    public static bool MayServeStale(SupabaseReadException failure, bool callerCancelled)
        => failure is { Kind: SupabaseReadExceptionKind.Offline } && !callerCancelled;

    /// <summary>Chemin du cache d'un projet de l'utilisateur courant.</summary>
    public string PathFor(Guid projectId)
    {
        // Throws rather than returning a path; TryRead catches the exception and the Save methods
        // return before they reach this check.
        if (projectId == Guid.Empty)
            throw new ArgumentException("un instantané sans projet mélangerait les sujets de plusieurs projets", nameof(projectId));
        return Path.Combine(_root, _userId.ToString("D"), "cache", projectId.ToString("D") + ".json");
    }

    /// <summary>
    /// Lecture de l'instantané d'un projet : si un fichier résiste et lève, on l'envoie
    /// DANS LE JOURNAL et on renvoie <c>null</c>, comme pour un fichier absent ou vide.
    /// Une lecture du repli hors ligne ne lève donc jamais.
    /// </summary>
    public ProjectSnapshot? TryRead(Guid projectId)
    {
        try
        {
            var path = PathFor(projectId);
            // Reading under the same lock as Write means a read never sees the moment when .tmp
            // replaces the file.
            lock (Gate)
            {
                if (!File.Exists(path)) return null;
                var raw = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(raw)) return null;
                // Une charge « null » rend null ; les éléments nuls sont écartés.
                return Normalise(JsonConvert.DeserializeObject<ProjectSnapshot>(raw, Json), path);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including bad JSON, an I/O error or an empty project id, is logged and
            // treated as a missing snapshot.
            Log.Warning(ex, "ProjectCache: instantané du projet {ProjectId} illisible — traité comme absent.", projectId);
            return null;
        }
    }

    /// <summary>
    /// Écriture atomique d'un instantané COMPLET. Lève si la sérialisation ou
    /// l'écriture échoue.
    /// </summary>
    public void Write(Guid projectId, ProjectSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        var path = PathFor(projectId);
        string json;
        // Serialising before taking the lock keeps the lock short and leaves the old file
        // untouched if serialisation fails.
        try { json = JsonConvert.SerializeObject(snapshot, Json); }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "ProjectCache: l'instantané du projet " + projectId.ToString("D") + " n'a pas pu être sérialisé — rien n'a été écrit.", ex);
        }
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // .tmp puis bascule : un arrêt en cours d'écriture ne doit jamais laisser un JSON tronqué à la place du bon.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // File.Replace needs an existing destination file, so the first write moves the
                // .tmp file into place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "ProjectCache: l'instantané du projet " + projectId.ToString("D") + " n'a pas pu être écrit dans " + path + ".", ex);
            }
        }
    }

    /// <summary>
    /// Enregistre l'instantané des sessions d'UN projet et remplace la page
    /// précédente ; les sujets déjà en cache sont conservés.
    /// </summary>
    public void SaveSessions(Guid projectId, IReadOnlyList<BcfSession> sessions)
    {
        if (sessions is null || projectId == Guid.Empty) return;
        // The lock is taken again inside TryRead and Write; C# lock is re-entrant, and holding it
        // throughout keeps the read-modify-write atomic against other savers.
        lock (Gate)
        {
            // Relu pour conserver les sujets déjà en cache.
            var snapshot = TryRead(projectId) ?? new ProjectSnapshot();
            snapshot.Sessions = new CachedSlice<BcfSession>
            {
                CapturedAt = _clock.Now,
                Items = sessions.Where(s => s is not null).ToList(),
            };
            TryWrite(projectId, snapshot);
        }
    }

    /// <summary>
    /// Enregistre les sujets chargés pour UN BCF. Un instantané d'UN BCF est remplacé
    /// au lieu de fusionné, sans effacer les autres BCF déjà connus.
    /// </summary>
    /// <remarks>
    /// Le chemin est mis en forme projet → bcf. Un Guid VIDE sortirait les sujets de
    /// leur place et pourrait écraser les sujets d'un autre BCF.
    /// </remarks>
    public void SaveTopics(Guid projectId, Guid bcfId, IReadOnlyList<BcfTopic> topics)
    {
        if (topics is null || bcfId == Guid.Empty || projectId == Guid.Empty) return;
        lock (Gate)
        {
            // Un instantané écrit par les seules sessions n'a pas encore de
            // dictionnaire de sujets : on le crée.
            var snapshot = TryRead(projectId) ?? new ProjectSnapshot();
            // Other BCFs' slices are left alone; only this BCF's entry is replaced.
            snapshot.TopicsByBcfId ??= [];
            snapshot.TopicsByBcfId[bcfId] = new CachedSlice<BcfTopic>
            {
                CapturedAt = _clock.Now,
                Items = topics.Where(t => t is not null).ToList(),
            };
            TryWrite(projectId, snapshot);
        }
    }

    /// <summary>Write() sans lever : un échec d'écriture est journalisé.</summary>
    private void TryWrite(Guid projectId, ProjectSnapshot snapshot)
    {
        // Write failures are only logged, so a save never breaks the online flow that triggered
        // it.
        try { Write(projectId, snapshot); }
        catch (Exception ex)
        {
            Log.Warning(ex, "ProjectCache: instantané du projet {ProjectId} non enregistré — la prochaine lecture hors ligne n'aura rien à montrer.", projectId);
        }
    }

    /// <summary>Nettoyage d'un instantané relu du disque.</summary>
    private static ProjectSnapshot? Normalise(ProjectSnapshot? snapshot, string path)
    {
        if (snapshot is null) return null;
        snapshot.Sessions = Clean(snapshot.Sessions, path);
        if (snapshot.TopicsByBcfId is not null)
        {
            foreach (var key in snapshot.TopicsByBcfId.Keys.ToList())
            {
                var slice = Clean(snapshot.TopicsByBcfId[key], path);
                // A slice whose Items is null is removed from the dictionary instead of being kept
                // as an empty entry.
                if (slice is null) snapshot.TopicsByBcfId.Remove(key);
                else snapshot.TopicsByBcfId[key] = slice;
            }
        }
        return snapshot;
    }

    private static CachedSlice<T>? Clean<T>(CachedSlice<T>? slice, string path) where T : class
    {
        // A slice without Items counts as absent, which makes TryAssembleStale fall back to the
        // network.
        if (slice?.Items is null) return null;
        // Un élément désérialisé sans corps (littéral null) est écarté ici plutôt
        // qu'au moment du clic.
        var kept = slice.Items.Where(item => item is not null).ToList();
        if (kept.Count != slice.Items.Count)
            Log.Warning("ProjectCache: {Count} élément(s) nul(s) écarté(s) de {Path}.", slice.Items.Count - kept.Count, path);
        slice.Items = kept;
        return slice;
    }
}
