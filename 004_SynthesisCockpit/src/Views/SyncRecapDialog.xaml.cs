/*
 * Modal sync summary built from a SyncReport: the constructor writes each counter, shows the
 * detail lists and their titles only when they have entries, and reveals the repair, save and
 * reminder controls only when the report calls for them. ShowModelReminder stores the project id,
 * lot and file path during construction, and the publish and open-folder click handlers read them
 * later. The repair and save buttons set the matching Wants flag and a true DialogResult, so the
 * caller reads those flags after the dialog returns. The close button returns false and leaves
 * both flags false.
 */
using Lordador.UI.Windows;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SynthesisCockpit.Views
{
    public partial class SyncRecapDialog : ChromedDialogBase
    {
        /// <summary>
        /// Set only by RepairFamiliesBtn_Click, together with a true DialogResult.
        /// </summary>
        public bool WantsFamilyRepair { get; private set; }
        public bool WantsSave { get; private set; }

        /// <summary>
        /// With a null report nothing below runs, so every control keeps the state its XAML
        /// defines.
        /// </summary>
        internal SyncRecapDialog(SyncReport report)
        {
            InitializeComponent();
            if (report == null) return;

            SetCounter(TxtCreated, report.Created);
            SetCounter(TxtUpdated, report.Updated);
            SetCounter(TxtIdentity, report.IdentityUpdated);
            // "id. non mises à jour": le détail vit dans le journal —
            // on ne liste pas chaque modèle dans la pop-up.
            SetCounter(TxtReference, report.ReferenceUpdated);
            // Visible only when at least one reference was updated. TxtReference follows this
            // visibility unless the truncated branch below takes over.
            LblReference.Visibility = report.ReferenceUpdated > 0 ? Visibility.Visible : Visibility.Collapsed;
            // When the list is truncated, the label itself carries the real count through the
            // localized format string. The separate counter is then hidden, so the number is not
            // shown twice.
            if (report.ReferenceTruncated)
            {
                // Le rappel porte le chiffre réel, pas un plafond de l'UI.
                LblReference.Text = string.Format(
                    Lordador.UI.Helpers.LocalizationService.GetString("Sync_Recap_ReferenceTruncated"),
                    report.ReferenceUpdated);
                LblReference.Visibility = Visibility.Visible;
                TxtReference.Visibility = Visibility.Collapsed;
            }
            else TxtReference.Visibility = LblReference.Visibility;
            SetCounter(TxtDeleted, report.Deleted);
            SetCounter(TxtAlreadyExisted, report.AlreadyExisted);
            // A null Rejected list counts as zero here; the same holds for ExcludedBadFamily and
            // AlteredFamily on the next two lines.
            SetCounter(TxtRejected, report.Rejected?.Count ?? 0, danger: true);
            SetCounter(TxtExcluded, report.ExcludedBadFamily?.Count ?? 0);
            SetCounter(TxtAltered, report.AlteredFamily?.Count ?? 0);

            // Duplicates swap the whole counters card for the list of duplicate lines. A null list
            // becomes an empty one.
            if (report.BlockedByDuplicates)
            {
                CountersCard.Visibility = Visibility.Collapsed;
                BlockedTitle.Visibility = Visibility.Visible;
                BlockedList.ItemsSource = report.DuplicateLines ?? new List<string>();
            }

            // Copying into a new list means appending InfoNotes leaves report.Notes unchanged. For
            // example, two notes and one info note give three rows and a visible title.
            var notes = new List<string>(report.Notes ?? new List<string>());
            if (report.InfoNotes != null) notes.AddRange(report.InfoNotes);
            NotesList.ItemsSource = notes;
            NotesTitle.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Each (Label, Error) tuple becomes a RejectedRow, so the list binds to named
            // properties.
            var rejected = (report.Rejected ?? new List<(string, string)>())
                .Select(r => new RejectedRow { Label = r.Label, Error = r.Error }).ToList();
            RejectedList.ItemsSource = rejected;
            RejectedTitle.Visibility = rejected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            var excluded = report.ExcludedBadFamily ?? new List<string>();
            ExcludedList.ItemsSource = excluded;
            ExcludedTitle.Visibility = excluded.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            var altered = report.AlteredFamily ?? new List<string>();
            AlteredList.ItemsSource = altered;
            AlteredTitle.Visibility = altered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The hint follows the altered title, so it appears only when the altered list has
            // entries.
            AlteredHint.Visibility = AlteredTitle.Visibility;

            // Shown only when there is something to repair (altered or excluded families) and the
            // active ownership decision also allows plugin writes. Either condition alone keeps
            // the button collapsed.
            RepairFamiliesBtn.Visibility =
                ((report.AlteredFamily?.Count ?? 0) > 0 || (report.ExcludedBadFamily?.Count ?? 0) > 0)
                && DocumentOwnershipService.ActiveDecision.AllowsPluginWrites
                    ? Visibility.Visible : Visibility.Collapsed;

            // Dernière étape du portail incluse : Revit ne s'enregistre
            // pas seul, ses Types/Instances créés doivent pouvoir être sauvés
            // depuis la pop-up — le plugin n'enregistre jamais sans geste.
            SaveModelBtn.Visibility = report.DocumentModified
                ? Visibility.Visible : Visibility.Collapsed;
            // La pop-up de bilan du cockpit affiche le rappel de fin.
            ShowModelReminder(report);
        }

        private void ShowModelReminder(SyncReport report)
        {
            // Without a reminder the card stays hidden and the stored fields stay null, so
            // PublishModelBtn_Click returns without opening anything.
            var reminder = report.ModelReminder;
            if (reminder == null) return;
            _reminderProjectId = report.ModelReminderProjectId;
            _reminderLot = reminder.LotCode;
            ModelReminderText.Text = PublishReminderText.Recap(reminder);
            ModelReminderCard.Visibility = Visibility.Visible;

            // Sans chemin existant, le bouton d'ouverture du dossier n'apparaît pas.
            var path = report.AuthorDocPath;
            // An empty or relative path is never checked. Only a rooted path that exists on disk
            // is stored and makes the folder button visible, and an exception from the check
            // leaves the button hidden.
            if (!string.IsNullOrEmpty(path) && Path.IsPathRooted(path))
            {
                try
                {
                    if (File.Exists(path))
                    {
                        _reminderDocPath = path;
                        OpenDocFolderBtn.Visibility = Visibility.Visible;
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        private string _reminderProjectId;
        private string _reminderLot;
        private string _reminderDocPath;

        /// <summary>Ouvre la page Maquettes du projet sur le lot, avec l'import demandé.</summary>
        private void PublishModelBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The URL combines the project id and the lot. The lot is escaped, and a null lot
                // is sent as an empty value.
                if (string.IsNullOrEmpty(_reminderProjectId)) return;
                var url = "https://portal.example/app/synthesis/" + _reminderProjectId + "/models"
                    + "?lot=" + System.Uri.EscapeDataString(_reminderLot ?? "") + "&import=1";
                // UseShellExecute hands the URL to the system's default handler. A failure is
                // logged instead of propagating.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                LogService.Error(ex, "SyncRecap: ouverture de la page Maquettes en échec");
            }
        }

        /// <summary>Sélectionne le fichier dans l'Explorateur.</summary>
        private void OpenDocFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_reminderDocPath)) return;
                // The /select switch opens the containing folder with the file highlighted, and
                // the quotes keep paths with spaces as one argument.
                Process.Start("explorer.exe", "/select,\"" + _reminderDocPath + "\"");
            }
            catch (System.Exception ex)
            {
                LogService.Error(ex, "SyncRecap: ouverture du dossier de la maquette en échec");
            }
        }
        /// <summary>
        /// A zero uses the muted Text3Brush whatever the danger flag says. A non-zero value uses
        /// DangerBrush when danger is set, otherwise Text1Brush. A resource reference lets the
        /// colour follow theme changes.
        /// </summary>
        private static void SetCounter(System.Windows.Controls.TextBlock box, int value, bool danger = false)
        {
            box.Text = value.ToString();
            box.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                value == 0 ? "Text3Brush" : (danger ? "DangerBrush" : "Text1Brush"));
        }

        private void RepairFamiliesBtn_Click(object sender, RoutedEventArgs e)
        {
            WantsFamilyRepair = true;
            DialogResult = true;
        }

        private void SaveModelBtn_Click(object sender, RoutedEventArgs e)
        {
            WantsSave = true;
            DialogResult = true;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginDrag(sender, e);
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Row type for the rejected list. Both properties default to empty strings.
        /// </summary>
        private sealed class RejectedRow
        {
            public string Label { get; set; } = string.Empty;
            public string Error { get; set; } = string.Empty;
        }
    }
}
