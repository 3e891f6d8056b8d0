/*
 * Prepares the active Revit document for the plugin in a fixed order. It first checks the
 * migration right, then loads the project config and builds the reservation workset service from
 * it. When the document is workshared, it moves reservations that already exist into that workset.
 * It then writes a new .opn beside the central file if none exists, and loads the ELTELOR
 * families. The results of each step are gathered into one summary dialog. Any exception is logged
 * and returned as a failed result, with the message filled in.
 */
using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Permissions;
using SynthesisCockpit.Services.Persistence;
using SynthesisCockpit.Services.Worksets;

namespace SynthesisCockpit.Commands;

/// <summary>
/// Initialise un projet Revit pour Synthesis Cockpit :
///   - Crée le workset des réservations si absent
///   - Migre les RSV existantes dans le workset dédié (projet workshared)
///   - Crée {nom}.opn dans le dossier central si absent
///   - Charge les familles ELTELOR dans la maquette
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class InitializeProjectCommand : IExternalCommand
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

            // ---- Contrôle des droits ----
            var permissions = PermissionServiceFacade.Instance;
            // A null facade does not block anything; only an explicit refusal from CanMigrate
            // stops the command. It returns Cancelled after showing its own dialog with the deny
            // reason.
            if (permissions != null && !permissions.CanMigrate())
            {
                var reason = permissions.GetDenyReason();
                message = "Initialisation refusée : " + reason;
                LogService.Warning("InitializeProjectCommand: accès refusé — {Reason}", reason);
                TaskDialog.Show("Synthesis Cockpit", "Initialisation impossible.\n" + reason);
                return Result.Cancelled;
            }

            // ---- Configuration du projet ----
            var config = LoadConfig(doc);
            var workset = new WorksetService(config.WorksetName);

            // 1. Créer ou vérifier le workset
            workset.InitializeProject(doc);

            // 2. Migrer les RSV existantes
            var (migrated, skipped) = doc.IsWorkshared ? workset.MigrateLegacyReservations(doc) : (0, 0);
            // Only an actual migration is logged; a run where every candidate was skipped and none
            // moved writes no log line.
            if (migrated > 0)
            {
                LogService.Info("InitializeProjectCommand: {M} RSV préexistantes migrées vers '{W}', {S} ignorées.",
                    migrated, config.WorksetName, skipped);
            }

            // 3. Créer le .opn si le dossier existe (projet sauvegardé ou central accessible)
            var persistence = new OpnPersistenceService();
            var centralPath = GetCentralPath(doc);
            // Without a central path, opnPath stays null, the .opn step is skipped, and the dialog
            // shows "(chemin central indisponible)" instead of a path.
            var opnPath = !string.IsNullOrEmpty(centralPath) ? persistence.GetCentralOpnPath(centralPath) : null;

            // An existing .opn is never overwritten, so running the command again leaves earlier
            // reservation data in place.
            if (!string.IsNullOrEmpty(opnPath) && !File.Exists(opnPath))
            {
                // The project block is filled from the document itself; Path.GetFileName on an
                // empty PathName gives an empty file name.
                var opn = OpnService.CreateNew(new Models.ProjectBlock
                {
                    Name                 = doc.Title,
                    RevitDocumentTitle   = doc.Title,
                    RevitDocumentUniqueId = doc.ProjectInformation?.UniqueId,
                    RevitFilename        = Path.GetFileName(doc.PathName),
                }, licenseKey: null);
                // The reservations passed are those of the model that CreateNew just built.
                persistence.SaveToCentral(opnPath, opn, opn.Reservations);
                LogService.Info("InitializeProjectCommand: .opn central créé — {Path}", opnPath);
            }

            // 4. Charger toutes les familles ELTELOR
            var (loaded, already, missing) = FamilyPlacementService.EnsureAllEltelorFamiliesLoaded(doc);

            // For example, workshared with 3 migrated and 1 skipped gives "RSV migrées vers
            // workset : 3 (1 ignorées — éléments verrouillés)"; with 0 skipped the bracket is
            // dropped.
            var migratedLine = doc.IsWorkshared
                ? $"\nRSV migrées vers workset : {migrated}" + (skipped > 0 ? $" ({skipped} ignorées — éléments verrouillés)" : "")
                : string.Empty;
            var familyStatusLines = BuildFamilyStatusLines(loaded, already, missing);

            var dlg = new TaskDialog("Synthesis Cockpit — Initialisation terminée")
            {
                MainInstruction = "Projet initialisé avec succès",
                MainContent     = $"Workset : {config.WorksetName}\n" +
                                  $"Fichier .opn : {opnPath ?? "(chemin central indisponible)"}" +
                                  migratedLine,
                ExpandedContent = "Familles ELTELOR chargées dans la maquette :\n\n" + familyStatusLines,
                TitleAutoPrefix = false,
            };
            dlg.Show();

            LogService.Info("InitializeProjectCommand terminé pour '{Title}'.", doc.Title);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "InitializeProjectCommand.Execute failed");
            message = "Erreur initialisation : " + ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Uses the local PathName first and falls back to the central model path for workshared
    /// documents. A conversion failure is swallowed, so LoadFrom may receive null or empty.
    /// </summary>
    private static EltelorProjectConfig LoadConfig(Document doc)
    {
        string? path = doc.PathName;
        if (string.IsNullOrEmpty(path) && doc.IsWorkshared)
        {
            try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()); }
            catch { /* tolérance */ }
        }
        return EltelorProjectConfig.LoadFrom(path);
    }

    /// <summary>
    /// Uses the same path resolution as LoadConfig, but returns null instead of loading a config
    /// when no path can be found.
    /// </summary>
    private static string? GetCentralPath(Document doc)
    {
        if (!string.IsNullOrEmpty(doc.PathName)) return doc.PathName;
        if (doc.IsWorkshared)
        {
            try { return ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()); }
            catch { /* tolérance */ }
        }
        return null;
    }

    /// <summary>
    /// Only non-zero counts produce a line. For example, loaded 2, already 5, missing 0 gives two
    /// lines; all zeros give an empty string, leaving only the heading in ExpandedContent.
    /// </summary>
    private static string BuildFamilyStatusLines(int loaded, int already, int missing)
    {
        var sb = new System.Text.StringBuilder();
        if (loaded  > 0) sb.AppendLine($"✓  {loaded} famille(s) chargée(s)");
        if (already > 0) sb.AppendLine($"●  {already} famille(s) déjà présente(s)");
        if (missing > 0) sb.AppendLine($"✕  {missing} famille(s) introuvable(s) — vérifiez l'installation");
        return sb.ToString();
    }
}
