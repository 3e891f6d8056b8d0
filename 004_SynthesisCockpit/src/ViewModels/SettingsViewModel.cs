using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using SynthesisCockpit.Helpers;
using Lordador.UI.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Views;

namespace SynthesisCockpit.ViewModels
{
    public sealed class SettingsLotItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ColorHex { get; set; }
    }

    /// <summary>Une tuile de la galerie Familles : nom de la famille + aperçu lu
    /// dans le document actif.</summary>
    public sealed class FamilyTileViewModel : ViewModelBase
    {
        private ImageSource _preview;
        public FamilyTileViewModel(string familyName, bool isWall)
        {
            FamilyName = familyName;
            IsWall = isWall;
        }

        public string FamilyName { get; }
        public bool IsWall { get; }
        public ImageSource Preview { get => _preview; set { if (Set(ref _preview, value)) OnPropertyChanged(nameof(HasPreview)); } }
        public bool HasPreview => _preview != null;

        // Miroir de IsLoadedInDocument (chip rouge sur la galerie) — true tant
        // que n'a pas été prouvé absent (fail open sans maquette).
        private bool _isLoadedInDocument = true;
        public bool IsLoadedInDocument { get => _isLoadedInDocument; set { if (Set(ref _isLoadedInDocument, value)) OnPropertyChanged(nameof(IsAbsent)); } }
        public bool IsAbsent => !_isLoadedInDocument;
    }

    /// <summary>Vue "Settings" — infos contextuelles consultatives : projet, lots,
    /// familles, apparence, à propos. La web app est la source d'édition.</summary>
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>Onglet courant de la rail d'ancres : "project" | "lots" |
        /// "families" | "appearance" | "about". Navigation pure —
        /// défaut project (entrée depuis la carte Projet de l'Accueil).</summary>
        public const string AnchorProject = "project";
        public const string AnchorLots = "lots";
        public const string AnchorFamilies = "families";
        public const string AnchorAppearance = "appearance";
        public const string AnchorAbout = "about";
        private const string LotColorFallback = "#4A9EFF";

        private string _activeAnchor = AnchorProject;
        public string ActiveAnchor
        {
            get => _activeAnchor;
            private set
            {
                if (!Set(ref _activeAnchor, value)) return;
                OnPropertyChanged(nameof(IsProjectAnchor));
                OnPropertyChanged(nameof(IsLotsAnchor));
                OnPropertyChanged(nameof(IsFamiliesAnchor));
                OnPropertyChanged(nameof(IsAppearanceAnchor));
                OnPropertyChanged(nameof(IsAboutAnchor));
            }
        }
        public bool IsProjectAnchor => ActiveAnchor == AnchorProject;
        public bool IsLotsAnchor => ActiveAnchor == AnchorLots;
        public bool IsFamiliesAnchor => ActiveAnchor == AnchorFamilies;
        public bool IsAppearanceAnchor => ActiveAnchor == AnchorAppearance;
        public bool IsAboutAnchor => ActiveAnchor == AnchorAbout;

        /// <summary>Patron du saut-ancre de l'Accueil → onglet : MainView s'y
        /// abonne pour afficher le dock ET faire défiler jusqu'à la section.</summary>
        public event EventHandler<string> AnchorRequested;

        private string _projectName;
        public string ProjectName { get => _projectName; private set => Set(ref _projectName, value); }

        private string _projectCode;
        public string ProjectCode { get => _projectCode; private set => Set(ref _projectCode, value); }

        private string _projectRevitVersion;
        public string ProjectRevitVersion { get => _projectRevitVersion; private set { if (Set(ref _projectRevitVersion, value)) OnPropertyChanged(nameof(HasProjectRevitVersion)); } }
        public bool HasProjectRevitVersion => !string.IsNullOrEmpty(ProjectRevitVersion);

        private Lordador.UI.Helpers.LanguageOption _selectedLanguage;

        private string _projectAddress;
        public string ProjectAddress { get => _projectAddress; private set => Set(ref _projectAddress, value); }

        private readonly ObservableCollection<SettingsLotItem> _lots = new ObservableCollection<SettingsLotItem>();
        public ReadOnlyObservableCollection<SettingsLotItem> Lots { get; }
        public bool HasLots => _lots.Count > 0;
        public bool HasNoLots => _lots.Count == 0;
        public string LotCountText => _lots.Count + " " + LocalizationService.GetString(_lots.Count == 1 ? "Badge_LotSingular" : "Badge_LotPlural");

        public ICommand OpenWebSettingsCommand { get; }
        public ICommand GoToCommand { get; }

        /// <summary>Page web de configuration du projet côté synthesis-pro. Construite
        /// à la volée depuis <see cref="CloudSession.CurrentProjectId"/> — la source
        /// unique d'identité projet. Null quand aucun UUID n'est résolu (aucun
        /// fallback factice — principe des spécifications : pas de donnée inventée).</summary>
        public static string WebSettingsUrl(string projectId)
            => string.IsNullOrEmpty(projectId) ? null : $"https://lordador.com/app/synthesis/{projectId}/settings";

        // « gérer sur le web » cohérent partout — même bouton
        // sur tout onglet, même cible : l'URL ci-dessus via Process.Start UseShellExecute.
        private void OpenWebSettings()
        {
            var url = WebSettingsUrl(CloudSession.CurrentProjectId);
            if (url == null) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { LogService.Error(ex, "SettingsViewModel: opening the web settings page failed"); }
        }

        public IReadOnlyList<LanguageOption> AvailableLanguages => LocalizationService.AvailableLanguages;

        public LanguageOption SelectedLanguage
        {
            get => _selectedLanguage;
            // A null selection is stored but applies no language.
            set { if (Set(ref _selectedLanguage, value) && value != null) LocalizationService.Apply(value.Code); }
        }

        public bool IsLightTheme => ThemeManager.CurrentTheme == ThemeMode.Light;
        public bool IsDarkTheme => !IsLightTheme;
        public ICommand SetThemeCommand { get; }

        public static string AppVersion
        {
            get
            {
                var v = typeof(SettingsViewModel).Assembly.GetName().Version;  // version de l'assembly
                // An unset build component is -1, so a version 2.4 with no build shows "2.4.0";
                // revision is never shown.
                return v == null ? "—" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";  // Build -1 (non défini) → 0
            }
        }

        public SettingsViewModel()
        {
            Lots = new ReadOnlyObservableCollection<SettingsLotItem>(_lots);
            BuildFamilyTiles();
            GoToCommand = new RelayCommand<string>(GoTo);
            SetThemeCommand = new RelayCommand<string>(SetThemeFromString);
            // Disabled when no project id is resolved, matching WebSettingsUrl returning null.
            OpenWebSettingsCommand = new RelayCommand(OpenWebSettings, () => !string.IsNullOrEmpty(CloudSession.CurrentProjectId));
            RepairFamiliesCommand = new RelayCommand(RepairFamilies, () => CanRepairFamilies);
            // Changement de décision d'appartenance du document → réévaluer blocage + aperçu.
            DocumentOwnershipService.ActiveDecisionChanged += (_, _) =>
            {
                try
                {
                    OnPropertyChanged(nameof(CanRepairFamilies));
                    OnPropertyChanged(nameof(RepairBlockedByOwnership));
                    OnPropertyChanged(nameof(RepairBlockedTooltip));
                    CommandManager.InvalidateRequerySuggested();
                    // Previews are re-read only while the tab is visible; SetViewActive(true)
                    // catches up when it is shown again.
                    if (_viewActive) RefreshFamilyPreviews();
                }
                catch (Exception ex) { LogService.Error(ex, "SettingsViewModel: ownership change handler failed"); }
            };
            _selectedLanguage = LocalizationService.GetCurrentLanguage();
            LocalizationService.CultureChanged += (_, _) =>
            {
                // Updates the field through Set with the property name so the
                // LocalizationService.Apply in the public setter is not triggered again.
                Set(ref _selectedLanguage, LocalizationService.GetCurrentLanguage(), nameof(SelectedLanguage));
                OnPropertyChanged(nameof(RepairBlockedTooltip));
                OnPropertyChanged(nameof(LotCountText));
            };
        }

        /// <summary>Navigation vers une ancre : met à jour l'onglet actif et
        /// notifie la vue.</summary>
        private void GoTo(string anchor)
        {
            // Null or empty anchor leaves the current tab unchanged; other unknown strings are
            // accepted and clear every Is*Anchor flag.
            if (string.IsNullOrEmpty(anchor)) return;
            ActiveAnchor = anchor;
            AnchorRequested?.Invoke(this, anchor);
        }

        public void Load(OpeningModel model)
        {
            var project = model?.Project;
            ProjectName = project?.Name;
            ProjectCode = project?.Code;
            // Blank or whitespace version becomes null so HasProjectRevitVersion hides the field.
            ProjectRevitVersion = string.IsNullOrWhiteSpace(project?.RevitVersion) ? null : project.RevitVersion;
            // Missing address shows the "—" placeholder, unlike the version, which is hidden.
            ProjectAddress = string.IsNullOrWhiteSpace(project?.Address) ? "—" : project.Address;

            _lots.Clear();
            foreach (var lot in model?.Lots ?? Enumerable.Empty<LotEntry>())
                _lots.Add(new SettingsLotItem { Code = lot.Code, Name = lot.Label, ColorHex = string.IsNullOrWhiteSpace(lot.ColorHex) ? LotColorFallback : lot.ColorHex });
            OnPropertyChanged(nameof(HasLots));
            OnPropertyChanged(nameof(HasNoLots));
            OnPropertyChanged(nameof(LotCountText));
        }

        // Galerie des familles _APP_/_VER_ — aperçu et présence lus dans le
        // document actif, relus au changement de décision d'appartenance
        // (ActiveDecisionChanged) tant que l'onglet est visible.
        public ObservableCollection<FamilyTileViewModel> FamilyTiles { get; } = new ObservableCollection<FamilyTileViewModel>();
        public ICommand RepairFamiliesCommand { get; }

        private void BuildFamilyTiles()
        {
            foreach (var name in FamilyPlacementService.EltelorFamilyNames)
                FamilyTiles.Add(new FamilyTileViewModel(name, isWall: name.EndsWith("_VER", StringComparison.Ordinal)));
        }

        private bool _viewActive;
        private int _previewGen;
        private string _lastPreviewKey;

        /// <summary>Armé par MainView au chargement de l'onglet / saut-ancre
        /// (lecture active) et désarmé en sortie — l'aperçu et les pastilles
        /// d'état suivent l'onglet visible et le document actif.</summary>
        public void SetViewActive(bool active)
        {
            _viewActive = active;
            if (active) RefreshFamilyPreviews();
        }

        /// <summary>Événement doc actif (MainView) — relit l'aperçu seulement
        /// quand le doc actif a réellement changé (ou son absence).</summary>
        public void NotifyActiveDocument(string documentKey)
        {
            // Ignored while the tab is hidden, and skipped when the key matches the last completed
            // read, to avoid re-reading previews for the same document.
            if (!_viewActive || string.Equals(documentKey, _lastPreviewKey, StringComparison.Ordinal)) return;
            RefreshFamilyPreviews();
        }

        public void RefreshFamilyPreviews()
        {
            try
            {
                var gen = ++_previewGen;
                var names = FamilyPlacementService.EltelorFamilyNames;
                FamilyPreviewReader.ReadAsync(names, result =>
                {
                    // A newer read was started after this one; its result wins, so this callback
                    // drops out without touching the tiles.
                    if (gen != _previewGen) return;  // lecture superseded
                    // Remembered only after a read completes; with no document the key is null, so
                    // a later null key is treated as unchanged.
                    _lastPreviewKey = result.HasDocument ? result.DocumentKey : null;
                    foreach (var tile in FamilyTiles)
                    {
                        result.Previews.TryGetValue(tile.FamilyName, out var preview);
                        tile.Preview = preview;
                        // Présente si aucun document actif (fail open), sinon selon Present.
                        tile.IsLoadedInDocument = !result.HasDocument || result.Present.Contains(tile.FamilyName);
                    }
                });
            }
            catch (Exception ex) { LogService.Error(ex, "SettingsViewModel.RefreshFamilyPreviews failed"); }
        }

        private void SetThemeFromString(string mode)
        {
            // Any value other than "light", in any case, including null, selects the dark theme.
            try { ThemeManager.SetTheme(string.Equals(mode, "light", StringComparison.OrdinalIgnoreCase) ? ThemeMode.Light : ThemeMode.Dark); }
            catch (Exception ex) { LogService.Error(ex, "SettingsViewModel: theme switch failed"); }
        }

        /// <summary>Réparation des familles managées (<c>_APP_</c>/<c>_VER_</c>) du
        /// document actif : possible seulement si Revit est prêt, le projet démarré,
        /// modifiable, et le document non bloqué par l'appartenance de lot.</summary>
        public bool CanRepairFamilies =>
            RevitContextService.IsReady
            && (MainViewModel.Instance?.IsStarted ?? false)
            && MainViewModel.Instance?.IsReadOnly != true
            && !DocumentOwnershipService.BlocksActiveWrites;

        public bool RepairBlockedByOwnership => DocumentOwnershipService.BlocksActiveWrites;
        public string RepairBlockedTooltip => DocumentOwnershipService.ActiveBlockedTooltip;

        private void RepairFamilies()
        {
            string expectedProjectId;
            try
            {
                // Captured on the WPF side before marshalling, so the Revit-thread check compares
                // the document against the project loaded when the repair was asked for.
                expectedProjectId = CloudSession.CurrentProjectId;
                RevitContextService.InvokeOnRevitThread(uiapp =>
                {
                    string message;
                    // Stays true on every refusal path and on exceptions; only a completed repair
                    // can clear it.
                    var warn = true;
                    try
                    {
                        var doc = uiapp?.ActiveUIDocument?.Document;
                        // Read-only is checked again on the Revit thread because state may change
                        // between the click and the queued call.
                        if (MainViewModel.Instance?.IsReadOnly == true)
                        {
                            LogService.Warning("Réparation refusée : projet en lecture seule (non-membre)");
                            message = LocalizationService.GetString("Sync_ReadOnly");
                        }
                        else if (doc == null) message = LocalizationService.GetString("Sync_NoDocument");
                        // doc <> projet actif (ex. autre fenêtre Revit) → refus net.
                        else if (!ProjectBindingService.TryGetProjectId(doc, out var boundUuid)
                                 || !string.Equals(boundUuid, expectedProjectId, StringComparison.OrdinalIgnoreCase))
                        {
                            LogService.Warning("Réparation ignorée : document lié à {Bound}, projet chargé {Project}",
                                boundUuid ?? "<aucun>", expectedProjectId);
                            message = LocalizationService.GetString("Sync_DocumentMismatch");
                        }
                        else if (DocumentOwnershipService.BlocksPluginWrites(doc))
                        {
                            LogService.Warning("Réparation refusée : maquette d'un autre lot ({Doc})", doc.Title);
                            message = LocalizationService.GetString(
                                DocumentOwnershipService.BlockedTooltipKey(DocumentOwnershipService.DecisionFor(doc)));
                        }
                        else
                        {
                            // The counts feed both the message text and the warn flag, so the
                            // toast shows a warning style when the repair reports issues.
                            var (repaired, absent, skippedInUse) = FamilyPlacementService.RepairEltelorFamilies(doc);
                            message = FamilyPlacementService.FormatRepairResult((repaired, absent, skippedInUse));
                            warn = FamilyPlacementService.RepairHadIssues((repaired, absent, skippedInUse));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex, "RepairEltelorFamilies (Revit thread) failed");
                        message = LocalizationService.GetString("Sync_ScanFailed");
                    }
                    // Retour sur le thread WPF pour le message et l'aperçu.
                    var toast = message;
                    var toastWarn = warn;
                    RevitContextService.WpfDispatch.BeginInvoke((Action)(() =>
                    {
                        MainViewModel.Info(toast, "Lordador Synthesis", toastWarn);
                        // Previews are re-read after every attempt, including refusals, so the
                        // tiles match the document as it now is.
                        RefreshFamilyPreviews();  // relit l'aperçu après réparation
                    }));
                });
            }
            catch (Exception ex) { LogService.Error(ex, "SettingsViewModel.RepairFamilies failed"); }
        }
    }
}
