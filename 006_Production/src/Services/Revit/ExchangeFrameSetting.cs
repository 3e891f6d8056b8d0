using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Production.Services.Data.Viewpoints;
using Serilog;

namespace Production.Services.Revit;

/// <summary>
/// The document's exchange frame — which model's camera and section box every viewpoint is
/// exchanged in — kept <i>inside the document</i> on a named extensible-storage element. An
/// extensible-storage element travels with the model and is resolved identically by every
/// connector.
/// </summary>
/// <remarks>
/// <para>Stored vocabulary is the shared lowercase form — <c>shared</c> / <c>host</c> — so the
/// connectors never disagree on a document's frame.</para>
/// <para>Revit thread only. Every storage/transaction failure is caught and logged here: a
/// viewpoint must be actionable even when nothing can be persisted, so the caller falls back to
/// a read-only frame rather than surfacing an error. This method only performs the update when
/// the user has already agreed.</para>
/// </remarks>
internal static class ExchangeFrameSetting
{
    // Revit schema rules: the name must start with a letter and the GUID is fixed forever —
    // every connector reads the document's frame through the same schema. Do not change either value.
    private static readonly System.Guid SchemaGuid =
        new("0161A4D3-016C-40EF-A558-0B27FB76D407");

    /// <summary>
    /// The schema name is registered with the GUID on first build; a second name under the same
    /// GUID would conflict with a schema already in memory.
    /// </summary>
    private const string SchemaName = "LordadorProductionExchangeFrame";
    /// <summary>
    /// The storage element is renamed on every write, but lookup goes by the schema entity, never
    /// by this name.
    /// </summary>
    private const string StorageName = "Lordador.Production.ExchangeFrame";
    private const string FieldFrame = "Frame";

    /// <summary>Reads the document's frame, defaulting to <c>shared</c> when unset or unreadable.</summary>
    public static ExchangeFrameKind Read(Document doc)
    {
        try
        {
            // A closed or null document gets the default frame instead of an exception, so a
            // viewpoint can still be shown.
            if (doc is null || !doc.IsValidObject) return ExchangeFrameKind.Shared;

            // A schema is registered per session, so the first read in a fresh session builds it
            // from the same GUID before any storage can be found.
            var schema = Schema.Lookup(SchemaGuid) ?? BuildSchema();
            var storage = FindStorage(doc, schema);
            if (storage is null) return ExchangeFrameKind.Shared;

            var stored = storage.GetEntity(schema).Get<string>(FieldFrame);
            // Any stored value outside the shared vocabulary, including an empty or null string,
            // falls through to the default below.
            if (ExchangeFrameKinds.TryParse(stored, out var kind)) return kind;

            Log.Warning("Exchange frame setting holds an unknown value {Value}; using the default", stored);
            return ExchangeFrameKind.Shared;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Exchange frame setting unreadable; using the default");
            return ExchangeFrameKind.Shared;
        }
    }

    /// <summary>
    /// Writes the document's frame. False when it cannot be persisted — the caller degrades to a
    /// read-only frame. Never shows UI.
    /// </summary>
    public static bool Write(Document doc, ExchangeFrameKind kind)
    {
        try
        {
            // Modifying means a transaction is already open elsewhere; starting a nested one would
            // throw, so the write is refused instead.
            if (doc is null || !doc.IsValidObject || doc.IsReadOnly || doc.IsModifiable)
                return false;

            var schema = Schema.Lookup(SchemaGuid) ?? BuildSchema();
            var existing = FindStorage(doc, schema);

            // A storage owned by another user cannot be moved, it would be rejected at commit.
            if (existing is not null
                && doc.IsWorkshared
                && WorksharingUtils.GetCheckoutStatus(doc, existing.Id) == CheckoutStatus.OwnedByOtherUser)
            {
                Log.Warning("Exchange frame setting not saved: its storage is owned by another user");
                return false;
            }

            // The transaction name is what appears in the undo list.
            using var transaction = new Transaction(doc, "Lordador · Repère BCF");
            var options = transaction.GetFailureHandlingOptions();
            // Warnings are dropped and errors roll back, so no Revit failure dialog interrupts the
            // caller.
            options.SetFailuresPreprocessor(new RollBackOnError());
            // Clears the rolled-back failures so none of them resurface later as a pending dialog.
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);
            transaction.Start();

            // Reuses the found storage so a document never accumulates more than one frame element
            // from this path.
            var storage = existing ?? (Element)DataStorage.Create(doc);
            storage.Name = StorageName;

            // A fresh entity replaces the whole stored entity, so no field from an earlier write
            // survives.
            var entity = new Entity(schema);
            entity.Set(FieldFrame, ExchangeFrameKinds.ToWire(kind));
            storage.SetEntity(entity);

            // A rollback from the preprocessor lands here as a non-committed status, not as an
            // exception.
            if (transaction.Commit() == TransactionStatus.Committed)
                return true;

            Log.Warning("Exchange frame setting not saved: the transaction did not commit");
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Exchange frame setting could not be saved");
            return false;
        }
    }

    private static Schema BuildSchema()
    {
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        // Public read and write access lets other connectors use this schema without a vendor id.
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(FieldFrame, typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// The project's exchange-frame storage element, if it exists. Identified by the schema on
    /// it — a bare <see cref="DataStorage"/> created anywhere carries no entity and is never
    /// mistaken for ours.
    /// </summary>
    private static DataStorage? FindStorage(Document doc, Schema schema) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(DataStorage))
            .Cast<DataStorage>()
            .FirstOrDefault(d => d.GetEntity(schema).IsValid());

    /// <summary>
    /// Deletes every transaction warning and escalates an error to a rollback. The failure
    /// is reported through the caller's return value, never through a Revit dialog.
    /// </summary>
    private sealed class RollBackOnError : IFailuresPreprocessor
    {
        /// <summary>
        /// Returns at the first non-warning message, so any warnings after it are left undeleted;
        /// the rollback discards them anyway.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (var message in accessor.GetFailureMessages())
            {
                if (message.GetSeverity() == FailureSeverity.Warning)
                    accessor.DeleteWarning(message);
                else
                    return FailureProcessingResult.ProceedWithRollBack;
            }

            return FailureProcessingResult.Continue;
        }
    }
}
