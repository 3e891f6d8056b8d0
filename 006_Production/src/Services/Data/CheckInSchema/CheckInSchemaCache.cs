using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Production.Services.Data.CheckInSchema;

/// <summary>
/// A last-known-good schema per check-in target, kept on disk so a transient fetch
/// failure — or a restart — still fills the form. It is a cache, never the schema of
/// record: every Studio holds its own copy, so without this cache a
/// throttled fetch would leave the drawer open with nothing in it.
///
/// <para><b>Location.</b> %APPDATA%\Lordador\Production\checkin-schema\ — the
/// application-data folder. <c>null</c> falls back to that directory; a custom root is
/// for tests.</para>
///
/// <para><b>Atomicity.</b> Write to a SIBLING temp file, then <see cref="File.Replace(string, string, string)"/>
/// / <see cref="File.Move(string, string)"/> it over the live path: a reader never
/// observes a half-written cache, and a crash mid-write leaves the previous good copy.
/// The temp file is EXCLUDED from every read — a crash's only possible by-product is an
/// orphaned temp file, which <see cref="CheckInSchemaCache"/> never reads as a cache.</para>
///
/// <para><b>Per target, not one global cache.</b> One global file would let a task's
/// schema evict a project's, forcing a refetch on every switch. Switching between two
/// projects must serve both from cache with no fetch — one small file per target id.</para>
///
/// <para><b>Discard rather than guess.</b> A cache that cannot be parsed — truncated,
/// hand-edited, schema-invalid — is DISCARDED and reported as a miss, never repaired: a miss costs one fetch, a wrong schema shows the
/// wrong fields.</para>
///
/// <para>Teaches: a cache is not config.</para>
/// </summary>
public sealed class CheckInSchemaCache
{
    private readonly string _root;

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lordador", "Production", "checkin-schema");

    /// <param name="rootDirectory">The cache directory; <c>null</c> uses
    /// <see cref="DefaultRoot"/>. The directory is created on first write.</param>
    public CheckInSchemaCache(string? rootDirectory = null)
    {
        // An empty or whitespace root is treated like null and falls back to the default folder.
        _root = string.IsNullOrWhiteSpace(rootDirectory) ? DefaultRoot : rootDirectory;
    }

    /// <summary>Stores <paramref name="schemaJson"/> as the last-known-good schema for
    /// <paramref name="targetId"/>, atomically, replacing any previous copy.</summary>
    public void Write(Guid targetId, string schemaJson, DateTimeOffset fetchedAt)
    {
        string? temp = null;
        try
        {
            // Refuse to store something that is not a schema object: the cache must never
            // become a way to feed garbage into the form surface on the next read.
            if (Load(schemaJson) is not JObject schema)
            {
                Log.Warning("Check-in schema cache: refused a non-object schema for {Target}", targetId);
                return;
            }

            var envelope = new JObject
            {
                ["fetchedAt"] = fetchedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                ["schema"] = schema,
            };

            // Created on each write, so a Clear between writes does not break the next one.
            Directory.CreateDirectory(_root);
            var path = PathOf(targetId);
            // A unique suffix keeps two concurrent writers for the same target off each other's
            // temp file, and never ends in ".json".
            temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // UTF-8 without a BOM; TryRead reads it back as UTF-8.
            File.WriteAllText(temp, envelope.ToString(Formatting.None), new UTF8Encoding(false));

            // Another writer can create the file between this check and the move; that move then
            // throws and is logged as a failed write.
            if (File.Exists(path))
            {
                // Replace is the atomic swap on every platform that has it; the move is
                // the fallback where the destination does not exist yet.
                File.Replace(temp, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temp, path);
            }
            // Clearing temp stops the finally block from deleting the file that is now live.
            temp = null; // consumed by the swap
        }
        catch (Exception ex)
        {
            // A write failure is logged and swallowed; the form carries on, and the previous
            // cache, if any, stays.
            Log.Warning(ex, "Check-in schema cache write failed for {Target}", targetId);
        }
        finally
        {
            // A leftover temp file names no real cache; a crash's only possible debris.
            if (temp is not null)
            {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Check-in schema cache temp file left behind");
                }
            }
        }
    }

    /// <summary>Reads the cached schema for <paramref name="targetId"/>: its stored JSON
    /// and when it was fetched. <c>false</c> when there is no cache — or the cache turns
    /// out to be unreadable, which is discarded rather than served.</summary>
    public bool TryRead(Guid targetId, out string? schemaJson, out DateTimeOffset fetchedAt)
    {
        schemaJson = null;
        fetchedAt = default;

        string path;
        // A path failure, such as an invalid root, counts as a miss rather than an exception.
        try { path = PathOf(targetId); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in schema cache lookup failed for {Target}", targetId);
            return false;
        }
        if (!File.Exists(path)) return false;

        try
        {
            // Reading anything other than a JSON object leaves envelope null and is treated below
            // as unreadable.
            var envelope = Load(File.ReadAllText(path, Encoding.UTF8)) as JObject;
            var stamp = envelope?["fetchedAt"];
            var schema = envelope?["schema"] as JObject;

            // The stamp has to be a string in the exact "o" form; anything else discards the whole
            // file.
            if (stamp is not { Type: JTokenType.String }
                || schema is null
                || !DateTimeOffset.TryParseExact((string)stamp, "o",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var when))
            {
                // Unreadable envelope — drop it, report a miss, never serve possible garbage.
                Log.Warning("Check-in schema cache for {Target} is unreadable; dropped", targetId);
                Remove(targetId);
                return false;
            }

            // The schema is re-serialized compactly, so the returned text need not match the
            // original byte for byte.
            schemaJson = schema.ToString(Formatting.None);
            fetchedAt = when;
            return true;
        }
        catch (Exception ex)
        {
            // Parse errors and IO errors alike delete the file, so a locked or corrupt cache costs
            // one refetch.
            Log.Warning(ex, "Check-in schema cache for {Target} is unreadable; dropped", targetId);
            Remove(targetId);
            return false;
        }
    }

    /// <summary>Deletes the cached schema for <paramref name="targetId"/>; a missing file
    /// is not an error.</summary>
    public void Remove(Guid targetId)
    {
        try
        {
            var path = PathOf(targetId);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in schema cache delete failed for {Target}", targetId);
        }
    }

    /// <summary>Drops every cached schema.</summary>
    public void Clear()
    {
        try
        {
            // Deletes the whole root directory, including any stray temp files.
            if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in schema cache clear failed");
        }
    }

    /// <summary>
    /// The "D" format gives one fixed name per target, so each target keeps a single file.
    /// </summary>
    private string PathOf(Guid targetId) =>
        Path.Combine(_root, targetId.ToString("D") + ".json");

    private static JToken? Load(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Dates are left as strings, so the stamp keeps its exact text for the "o" parse instead
        // of turning into a Date token.
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JToken.Load(reader);
    }
}
