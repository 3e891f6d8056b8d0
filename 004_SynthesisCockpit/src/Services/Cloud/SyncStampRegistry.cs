using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using SynthesisCockpit.Commands;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// Estampille de dernière synchronisation par document : un <see cref="DataStorage"/> nommé, portant un
/// <see cref="Entity"/> unique au schéma dédié. La valeur stockée est une chaîne ISO 8601
/// en UTC, pour être robuste aux fuseaux et aux locales. Le storage est toujours localisé par la valeur
/// du schéma lui-même ; son nom n'est qu'un libellé.
/// </summary>
internal static class SyncStampRegistry
{
    private static readonly Guid SchemaGuid = new("92BB7243-7038-4DA1-8724-7B4366F42C21");
    private const string FieldSyncedAt = "SyncedAtUtc";
    private const string StorageName = "Lordador.Synthesis.SyncStamp";

    private static Schema GetOrCreateSchema()
    {
        Schema existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("LordadorSynthesisSyncStamp");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(FieldSyncedAt, typeof(string));
        return builder.Finish();
    }

    private static DataStorage FindStorage(Document doc, Schema schema)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(DataStorage))
            .Cast<DataStorage>()
            .FirstOrDefault(d => d.GetEntity(schema).IsValid());
    }

    /// <summary>Date UTC de la dernière synchronisation du document (null si jamais synchronisé ou illisible).</summary>
    public static DateTime? TryReadUtc(Document doc)
    {
        try
        {
            if (doc is null) return null;

            // Unlike the presence register, reading may create the schema in the session; a
            // document never stamped still returns null via FindStorage.
            Schema schema = GetOrCreateSchema();
            if (schema is null) return null;

            DataStorage storage = FindStorage(doc, schema);
            if (storage is null) return null;

            string iso = storage.GetEntity(schema).Get<string>(FieldSyncedAt);
            if (string.IsNullOrWhiteSpace(iso)) return null;
            // RoundtripKind keeps the "o" suffix, so "2024-03-01T10:00:00.0000000Z" parses as Utc
            // and ToUniversalTime leaves it unchanged.
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
            {
                return null;
            }

            // A value without an offset parses as Unspecified and ToUniversalTime treats it as
            // local time.
            return parsed.ToUniversalTime();
        }
        catch (Exception ex)
        {
            LogService.Warning("SyncStampRegistry.TryReadUtc failed ({Message})", ex.Message);
            return null;
        }
    }

    /// <summary>Écrit la date de synchro (maintenant, UTC) dans le DataStorage du document, dans une transaction nommée.</summary>
    public static void Write(Document doc)
    {
        try
        {
            if (doc is null) return;

            Schema schema = GetOrCreateSchema();

            using var tx = new Transaction(doc, "ELTELOR: Synchroniser — estampille de synchro");
            tx.Start();

            // There is no unchanged-value check here: every call opens a transaction and writes
            // the current time.
            DataStorage storage = FindStorage(doc, schema) ?? DataStorage.Create(doc);
            storage.Name = StorageName;

            var entity = new Entity(schema);
            // The "o" format with InvariantCulture gives a culture-independent round-trip string,
            // e.g. "2024-03-01T10:00:00.0000000Z".
            entity.Set(FieldSyncedAt, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            storage.SetEntity(entity);

            tx.Commit();
        }
        catch (Exception ex)
        {
            LogService.Warning("SyncStampRegistry.Write failed ({Message})", ex.Message);
        }
    }
}
