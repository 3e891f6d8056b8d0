/*
 * Runs a one-time move of existing reservations into the project's configured reservation workset.
 * Execute checks four things in order: an active document, worksharing, the permission facade and
 * a Yes/No confirmation. Only then does it load the project config and build a WorksetService from
 * its workset name. The service's migration returns moved and skipped counts, which are shown to
 * the user and followed by a log entry. Every exit path returns a Result and puts failure text in
 * message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Permissions;
using SynthesisCockpit.Services.Worksets;

namespace SynthesisCockpit.Commands;

/// <summary>
/// Commande administrative : déplace les réservations existantes vers le
/// workset de réservation configuré pour le projet.
///
/// Usage : exécuter une seule fois après déploiement pour migrer les
/// réservations pré-existantes.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MigrateLegacyReservationsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var doc = commandData.Application?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                message = "Aucun document actif.";
                return Result.Failed;
            }
            // A non-workshared document ends with Succeeded, not Failed, because there is no
            // workset to move reservations into.
            if (!doc.IsWorkshared)
            {
                TaskDialog.Show("Synthesis Cockpit", "Ce document n'est pas worksharé. La migration de workset n'est pas nécessaire.");
                return Result.Succeeded;
            }

            // PermissionService gate.
            var facade = PermissionServiceFacade.Instance;
            // A null facade bypasses the permission check. Only a non-null facade that refuses
            // stops the command, returning Cancelled with the deny reason in message, the log and
            // a dialog.
            if (facade != null && !facade.CanMigrate())
            {
                var denyReason = facade.GetDenyReason();
                message = "Migration refusée : " + denyReason;
                LogService.Warning("MigrateLegacyReservationsCommand: accès refusé — {Reason}", denyReason);
                TaskDialog.Show("Synthesis Cockpit", "Migration impossible.\n" + denyReason);
                return Result.Cancelled;
            }

            // The last argument makes No the default button, so pressing Enter does not start the
            // migration.
            var confirm = TaskDialog.Show("Synthesis Cockpit",
                "Cette opération va déplacer toutes les réservations OM_Opening_* vers le workset ELTELOR_OPENINGS.\n\n"
                + "Assurez-vous d'avoir synchronisé et sauvegardé votre modèle avant de continuer.\n\n"
                + "Continuer ?",
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                TaskDialogResult.No);
            // Closing the dialog or answering No both return Cancelled before any config or
            // workset work happens.
            if (confirm != TaskDialogResult.Yes) return Result.Cancelled;

            // Charger la config pour connaître le workset cible.
            var cfg = LoadConfig(doc);
            // The same cfg.WorksetName is used for the service and shown in the result dialog, so
            // the report names the workset actually targeted.
            var svc = new WorksetService(cfg.WorksetName);
            // The tuple is read as (moved, skipped). The dialog describes skipped items as already
            // in place or not editable.
            var (moved, skipped) = svc.MigrateLegacyReservations(doc);

            TaskDialog.Show("Synthesis Cockpit",
                $"Migration terminée.\nWorkset : {cfg.WorksetName}\n" +
                $"RSV migrées : {moved}\nRSV ignorées (déjà en place ou non éditables) : {skipped}");
            LogService.Info("MigrateLegacyReservationsCommand terminé pour '{Title}'.", doc.Title);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any exception from config loading, the service or the dialogs ends here, is logged,
            // and becomes Failed with its message.
            LogService.Error(ex, "MigrateLegacyReservationsCommand.Execute failed");
            message = "Erreur migration : " + ex.Message;
            return Result.Failed;
        }
    }

    private static EltelorProjectConfig LoadConfig(Document doc)
    {
        var path = doc.PathName;
        // An unsaved local file has no PathName. For a workshared document, the central model's
        // user-visible path is tried instead.
        if (string.IsNullOrEmpty(path) && doc.IsWorkshared)
        {
            try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()); }
            catch { /* document non initialisé, fallback ci-dessous */ }
        }
        // If both the local and central lookups fail, LoadFrom receives the empty or null path
        // unchanged.
        return EltelorProjectConfig.LoadFrom(path);
    }
}
