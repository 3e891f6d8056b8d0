using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// VM du Mode Détail : identité du projet (nom, initiales, image de couverture, pill de rôle,
    /// état), métadonnées (version Revit, dernière activité, nombre de lots et de membres), lots et
    /// activité récente en lecture seule, et commande "Ouvrir" avec verrou de version Revit.
    /// </summary>
    public sealed class ProjectDetailViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string n)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        // --- Identité / présentation ---
        public string ProjectId { get; private set; }

        /// <summary>Demande de fermeture du Mode Détail (commande Retour).</summary>
        public event Action RequestClose;

        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            private set { _name = value; Raise(nameof(Name)); }
        }

        private ImageSource _coverImage;
        /// <summary>Image de l'arrière-plan du bandeau hero ; null = aucun fond (voir
        /// <see cref="HasCover"/>).</summary>
        public ImageSource CoverImage
        {
            get => _coverImage;
            private set { _coverImage = value; Raise(nameof(CoverImage)); Raise(nameof(HasCover)); }
        }

        public bool HasCover => _coverImage != null;

        private string _initials = string.Empty;
        /// <summary>Initiales du bouton coloré, reprises de la carte projet
        /// (<see cref="ProjectCardViewModel.Initials"/>).</summary>
        public string Initials
        {
            get => _initials;
            private set { _initials = value; Raise(nameof(Initials)); }
        }

        private string _rolePill = string.Empty;
        /// <summary>Libellé du pill du fil d'Ariane — rôle de l'utilisateur dans ce projet, repris
        /// de la carte projet (<c>ProjectCardViewModel.RolePill</c>).
        /// </summary>
        public string RolePill
        {
            get => _rolePill;
            private set { _rolePill = value; Raise(nameof(RolePill)); }
        }

        private CardStateKind _stateKind;
        /// <summary>État courant, repris de la carte projet au <see cref="LoadAsync"/> ;
        /// <see cref="StateText"/> en est le libellé localisé.</summary>
        public CardStateKind StateKind
        {
            get => _stateKind;
            private set { _stateKind = value; Raise(nameof(StateKind)); Raise(nameof(StateText)); }
        }

        public string StateText => ProjectCardViewModel.StateTextOf(_stateKind);

        private bool _hasLocalPath;
        public bool HasLocalPath
        {
            get => _hasLocalPath;
            private set { _hasLocalPath = value; Raise(nameof(HasLocalPath)); }
        }

        private string _localPath = string.Empty;
        public string LocalPath
        {
            get => _localPath;
            private set { _localPath = value; Raise(nameof(LocalPath)); }
        }

        // --- Métadonnées ---
        private string _revitVersionRaw;

        public string RevitVersionText
        {
            get
            {
                if (!string.IsNullOrEmpty(_revitVersionRaw)) return "Revit " + _revitVersionRaw;
                return LocalizationService.GetString("Card_RevitUnknown");
            }
        }

        private bool _hasActivity;
        private DateTime _lastActivityUtc;

        /// <summary>Dernière activité, "il y a ..." relatif (même helper que la carte).</summary>
        public string LastActivityText
        {
            get
            {
                if (!_hasActivity) return LocalizationService.GetString("Detail_Empty");
                return HomeProjectsViewModel.RelativeTime(_lastActivityUtc);
            }
        }

        private int? _lotsCount;

        public string LotsCountText
        {
            get
            {
                if (!_lotsCount.HasValue) return LocalizationService.GetString("Detail_Empty");
                return string.Format(
                    LocalizationService.GetString(_lotsCount.Value == 1 ? "Detail_LotsCount_One" : "Detail_LotsCount_Many"),
                    _lotsCount.Value);
            }
        }

        private int? _membersCount;

        public string MembersText
        {
            get
            {
                if (!_membersCount.HasValue) return LocalizationService.GetString("Detail_Empty");
                return string.Format(
                    LocalizationService.GetString(_membersCount.Value == 1 ? "Detail_MembersCount_One" : "Detail_MembersCount_Many"),
                    _membersCount.Value);
            }
        }

        // --- Chargements asynchrones distincts ---
        public ObservableCollection<DetailLotViewModel> Lots { get; } = new ObservableCollection<DetailLotViewModel>();
        public ObservableCollection<DetailActivityViewModel> Activity { get; } = new ObservableCollection<DetailActivityViewModel>();

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            private set { _isLoading = value; Raise(nameof(IsLoading)); }
        }

        public ICommand BackCommand { get; }

        private ICommand _openCommand;
        public ICommand OpenCommand
        {
            get => _openCommand;
            private set { _openCommand = value; Raise(nameof(OpenCommand)); }
        }

        // Numéro de session : un chargement précédent ne doit pas écraser celui de la sélection
        // courante. Les résultats sont appliqués sur le dispatcher WPF.
        private int _gen;

        // Nombre de chargements asynchrones encore en vol pour la session courante ; <c>IsLoading</c>
        // ne repasse à <c>false</c> que lorsque le dernier des quatre (projet + membres + activité +
        // chemin local) a répondu.
        private int _pending;

        public ProjectDetailViewModel()
        {
            BackCommand = new RelayCommand(() => RequestClose?.Invoke());

            // Langue changée en cours de session : re-raise des propriétés calculées localisées.
            Localizer.Instance.PropertyChanged += (_, __) =>
                RevitContextService.WpfDispatch.BeginInvoke(new Action(RaiseLocalizedChanged));
        }

        private void RaiseLocalizedChanged()
        {
            Raise(nameof(StateText));
            Raise(nameof(RevitVersionText));
            Raise(nameof(LastActivityText));
            Raise(nameof(LotsCountText));
            Raise(nameof(MembersText));
            foreach (var activity in Activity) activity.RaiseLocalizedChanged();
        }

        /// <summary>
        /// Invalide le chargement en cours avant un changement de sélection : un callback tardif ne
        /// doit pas alimenter la session suivante.
        /// </summary>
        public void Cancel()
        {
            // Bumping the generation makes every pending callback fail its gen check; the pending
            // count is then left as is, and only a later LoadAsync resets it.
            _gen++;
        }

        /// <summary>
        /// Fait le point complet sur <paramref name="card"/> : chargement du projet (lots), des
        /// membres, de l'activité récente et du chemin local, indépendants les uns des autres ;
        /// chaque appel précédent est invalidé. <c>IsLoading</c> reste <c>true</c> tant que les
        /// quatre n'ont pas répondu.
        /// </summary>
        public void LoadAsync(ProjectCardViewModel card)
        {
            // A null card is ignored, and the generation is not advanced, so any load already in
            // flight still completes.
            if (card == null) return;
            // Each call takes a new generation number; callbacks compare against it so results
            // from an earlier selection are dropped instead of overwriting this one.
            int gen = ++_gen;

            // Four independent loads complete this session (project lots, members, activity, local
            // path); each decrements this once through CompleteOne, whether it succeeded or
            // failed.
            _pending = 4;

            // En place dès ce premier frame : identité, pill, état, activité, méta, action ouvrir.
            ProjectId = card.ProjectId;
            Name = card.Name ?? string.Empty;
            Initials = card.Initials ?? string.Empty;
            // A null cover is passed through as is; HasCover then reports false and the hero
            // banner has no background.
            CoverImage = card.Cover;
            RolePill = card.RolePill ?? string.Empty;
            StateKind = card.StateKind;

            _revitVersionRaw = card.RevitVersion;
            Raise(nameof(RevitVersionText));

            _hasActivity = card.HasActivity;
            _lastActivityUtc = card.LastActivityUtc;
            Raise(nameof(LastActivityText));

            // OpenCommand enveloppe la commande de la carte pour y ajouter le verrou de version.
            var underlyingOpen = card.OpenCommand;
            OpenCommand = new RelayCommand(
                () => TryOpen(underlyingOpen));

            // Counts are reset to null, not zero, so the texts show the empty placeholder until
            // their loads answer.
            _lotsCount = null;
            _membersCount = null;
            Lots.Clear();
            Activity.Clear();
            HasLocalPath = false;
            LocalPath = string.Empty;
            Raise(nameof(LotsCountText));
            Raise(nameof(MembersText));

            IsLoading = true;

            // The project id is copied to a local so the async loads do not read ProjectId after a
            // later selection has overwritten it.
            string selectedProjectId = card.ProjectId;
            _ = LoadProjectAsync(selectedProjectId, gen);
            _ = LoadMembersAsync(selectedProjectId, gen);
            _ = LoadActivityAsync(selectedProjectId, gen);

            SynthesisCockpit.Services.Cloud.CloudProjectFlows.ResolveBoundProjectPath(
                (boundId, path) => ApplyLocalPath(boundId, path, gen));
        }

        /// <summary>Décrémente le compteur de chargements en attente et, arrivé à zéro, retire le
        /// sous-état "chargement" — appelé une fois par section.</summary>
        private void CompleteOne(int gen)
        {
            // A stale generation must not touch the counter, otherwise a late callback from a
            // previous selection would end IsLoading for the current one too early.
            if (gen != _gen) return;
            _pending--;
            // Compared with <= rather than == so the flag still clears if the counter ever goes
            // below zero.
            if (_pending <= 0) IsLoading = false;
        }

        private async System.Threading.Tasks.Task LoadProjectAsync(string projectId, int gen)
        {
            ScResult<ScProjectBundle> res = null;
            try
            {
                res = await CloudServices.Api
                    .GetProjectAsync(projectId, default(System.Threading.CancellationToken))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogService.Debug("ProjectDetail: GetProjectAsync a levé pour {Id} ({Message})", projectId, ex.Message);
            }

            // ConfigureAwait(false) means the continuation may run off the UI thread; results go
            // back through the WPF dispatcher before the bound collections are touched.
            RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
            {
                try
                {
                    // This check runs on the dispatcher, after the await, so a selection change
                    // made while the request was in flight is seen here.
                    if (gen != _gen) return;
                    // On failure the lots stay empty and _lotsCount stays null, so LotsCountText
                    // keeps showing the empty placeholder rather than zero.
                    if (res == null || !res.Ok || res.Value?.Lots == null)
                    {
                        LogService.Debug("ProjectDetail: chargement des lots échoué pour {Id} ({Error})",
                            projectId, res?.Error);
                        return;
                    }

                    // Clearing again here keeps the list correct even if the dispatcher runs this
                    // after another fill for the same generation.
                    Lots.Clear();
                    foreach (var lot in res.Value.Lots)
                    {
                        if (lot == null) continue;
                        Lots.Add(new DetailLotViewModel
                        {
                            Code = lot.Code ?? string.Empty,
                            Name = lot.Name ?? string.Empty,
                            ColorHex = lot.Color,
                            DotBrushKind = string.IsNullOrEmpty(lot.Color) ? CardStateKind.Neutral : CardStateKind.Active
                        });
                    }
                    // The count is the number of lots actually added, so null entries skipped
                    // above are not counted.
                    _lotsCount = Lots.Count;
                    Raise(nameof(LotsCountText));
                }
                finally { CompleteOne(gen); }
            }));
        }

        private async System.Threading.Tasks.Task LoadMembersAsync(string projectId, int gen)
        {
            ScResult<List<ScMember>> res = null;
            try
            {
                res = await CloudServices.Api
                    .ListMembersAsync(projectId, default(System.Threading.CancellationToken))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogService.Debug("ProjectDetail: ListMembersAsync a levé pour {Id} ({Message})", projectId, ex.Message);
            }

            RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (gen != _gen) return;
                    if (res == null || !res.Ok || res.Value == null)
                    {
                        LogService.Debug("ProjectDetail: chargement des membres échoué pour {Id} ({Error})",
                            projectId, res?.Error);
                        return;
                    }

                    // status == "active" est le seul compte "membre actuel".
                    _membersCount = res.Value.Count(m => m != null
                        && string.Equals(m.Status, "active", StringComparison.OrdinalIgnoreCase));
                    Raise(nameof(MembersText));
                }
                finally { CompleteOne(gen); }
            }));
        }

        private async System.Threading.Tasks.Task LoadActivityAsync(string projectId, int gen)
        {
            ScResult<(List<ScEvent> events, Dictionary<string, string> actors)> res = null;
            try
            {
                res = await CloudServices.Api
                    .ListProjectEventsAsync(projectId, null, default(System.Threading.CancellationToken))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogService.Debug("ProjectDetail: ListProjectEventsAsync a levé pour {Id} ({Message})", projectId, ex.Message);
            }

            RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (gen != _gen) return;
                    if (res == null || !res.Ok)
                    {
                        LogService.Debug("ProjectDetail: chargement de l'activité échoué pour {Id} ({Error})",
                            projectId, res?.Error);
                        return;
                    }

                    Activity.Clear();
                    var events = res.Value.events ?? new List<ScEvent>();
                    // The fallback actor map ignores case when it is created here; when the map
                    // comes from the API, its own comparer applies.
                    var actorMap = res.Value.actors ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Events are shown newest first, five at most; an event with no CreatedAt
                    // sorts as DateTime.MinValue, so it comes last and is dropped first.
                    foreach (var e in events.OrderByDescending(x => x.CreatedAt ?? DateTime.MinValue).Take(5))
                    {
                        string actor = null;
                        // The actor name stays null when the id is missing, unknown to the map, or
                        // maps to an empty name.
                        if (!string.IsNullOrEmpty(e.ActorId) && actorMap.TryGetValue(e.ActorId, out var name)
                            && !string.IsNullOrEmpty(name))
                            actor = name;
                        Activity.Add(new DetailActivityViewModel(e.Type, e.CreatedAt, actor));
                    }
                }
                finally { CompleteOne(gen); }
            }));
        }

        // --- Verrou de version Revit ---
        private static string RunningRevitVersion => RevitContextService.RevitVersionNumber;

        /// <summary>Point d'entrée unique du bouton "Ouvrir" : compare la version de la session
        /// Revit en cours à la version déclarée sur le projet
        /// (<see cref="ProjectCardViewModel.RevitVersion"/>). Version du projet non déclarée → ouverture ;
        /// session Revit non résoluble → journalisation puis ouverture ; divergence avérée →
        /// avertissement et aucune ouverture.</summary>
        private void TryOpen(ICommand underlyingOpen)
        {
            // Both versions are trimmed before the ordinal comparison, so surrounding whitespace
            // cannot cause a mismatch, but case and format differences still can.
            string declared = (_revitVersionRaw ?? string.Empty).Trim();
            string running = (RunningRevitVersion ?? string.Empty).Trim();

            // When the project declares a version but the running session's version cannot be
            // resolved, the lock cannot decide; this branch only logs and then falls through to
            // open.
            if (declared.Length > 0 && running.Length == 0)
            {
                LogService.Warning("Verrou de version inapplicable : version de la session Revit inconnue (projet declare {Declared})", declared);
            }
            else if (declared.Length > 0 && !string.Equals(declared, running, StringComparison.Ordinal))
            {
                Lordador.UI.Controls.MessageDialog.Warning(
                    string.Format(LocalizationService.GetString("Detail_VersionMismatch_Body"), declared, running),
                    LocalizationService.GetString("Detail_VersionMismatch_Title"));
                LogService.Warning("Ouverture refusee : projet declare Revit {Declared}, session Revit {Running}", declared, running);
                return; // Garde dure : pas d'ouverture sur divergence.
            }

            // The card's own command runs only after the version check passes; a null command
            // means nothing happens.
            if (underlyingOpen != null) underlyingOpen.Execute(null);
        }

        // Rappel de la résolution du chemin local : le projet n'est considéré ouvert localement que
        // si l'identifiant lié correspond au projet affiché et que le chemin est non vide.
        private void ApplyLocalPath(string boundId, string path, int gen)
        {
            try
            {
                // The local-path callback has the same generation guard as the other loads, and
                // still counts toward completion through the finally block.
                if (gen != _gen) return; // session changée : ne pas peupler la session suivante

                // Open locally means the id bound to the session matches the displayed ProjectId,
                // ignoring case. Any other bound project leaves HasLocalPath false.
                bool isOpen = !string.IsNullOrEmpty(boundId)
                    && string.Equals(boundId, ProjectId, StringComparison.OrdinalIgnoreCase);
                HasLocalPath = isOpen && !string.IsNullOrEmpty(path);
                LocalPath = HasLocalPath ? path : string.Empty;
            }
            finally { CompleteOne(gen); }
        }
    }

    /// <summary>Chip d'un membre du projet (initiales, pinceau et image éventuelle).</summary>
    public sealed class ProjectMemberChipViewModel : Lordador.UI.Helpers.ViewModelBase
    {
        private ImageSource _image;
        public string UserId { get; set; }
        public string DisplayName { get; set; }
        public string Initials { get; set; }
        public Brush Brush { get; set; }
        public ImageSource Image
        {
            get => _image;
            // HasImage is raised only when Set reports that the value actually changed.
            set { if (Set(ref _image, value)) OnPropertyChanged(nameof(HasImage)); }
        }
        public bool HasImage => Image != null;
    }

    /// <summary>Entrée d'un membre en cours de saisie ; convertie en <see cref="UserProfile"/>
    /// par <see cref="ToUserProfile"/>.</summary>
    public class ProjectMemberEntry : Lordador.UI.Helpers.ViewModelBase
    {
        public static string[] AvailableRoles { get; } = new[] { "SYN", "CET", "STR", "MOE", "SITE" };

        private string _name;
        public string Name
        {
            get => _name;
            set { Set(ref _name, value); SyncInitials(); }
        }

        private string _dalrebexUsername;
        public string DalrebexUsername
        {
            get => _dalrebexUsername;
            set { Set(ref _dalrebexUsername, value); }
        }

        private string _role = "CET";
        public string Role
        {
            get => _role;
            set { Set(ref _role, value); OnPropertyChanged(nameof(IsLotRequired)); }
        }

        private string _lot;
        public string Lot
        {
            get => _lot;
            set { Set(ref _lot, value); }
        }

        private string _company;
        public string Company
        {
            get => _company;
            set { Set(ref _company, value); }
        }

        public string Initials { get; private set; }

        private bool _isReadOnly;
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set { Set(ref _isReadOnly, value); }
        }

        /// <summary>
        /// A lot is required only for the "CET" role, which is also the default role.
        /// </summary>
        public bool IsLotRequired => Role == "CET";

        public UserProfile ToUserProfile() => new UserProfile
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = Name?.Trim() ?? DalrebexUsername,
            Initials = Initials,
            Email = DalrebexUsername?.Trim(),
            DalrebexUsername = DalrebexUsername?.Trim(),
            Role = Role,
            Lot = IsLotRequired ? Lot?.Trim() : null,
            Company = Company?.Trim(),
            IsProjectAdmin = false
        };

        private void SyncInitials()
        {
            // Initials are recomputed on every Name change, using an empty string when Name is
            // null.
            Initials = Services.PermissionService.ComputeInitials(Name ?? "");
            OnPropertyChanged(nameof(Initials));
        }
    }

    /// <summary>Une ligne du récapitulatif.</summary>
    public sealed class ModelRecapLineViewModel
    {
        public string Text { get; set; }
        public string Tooltip { get; set; }
        public bool IsFailure { get; set; }
        public bool IsSkip { get; set; }
        public bool IsNote { get; set; }
    }
}
