using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using SynthesisCockpit.Helpers;
using Lordador.UI.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Views;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>Section « Site quality » du popup « Détails de la sélection » —
    /// une ligne de la section, exposée en propriétés de binding (badge de statut
    /// traduit, date locale, droits d'accès, miniatures). Stale-guard par uid du
    /// row + rafraîchissement sur ChecksChanged ; tout l'état site vient de
    /// <see cref="SiteChecksViewModel"/> (aucun re-fetch ici). Perf : les miniatures
    /// passent par le <see cref="SiteChecksViewModel.PhotoLoader"/> existant.</summary>
    public sealed class ReservationSiteCheckViewModel : ViewModelBase
    {
        private readonly SiteChecksViewModel _source;
        private string _uid;
        private ScSiteCheck _check;
        private volatile int _generation;
        private CancellationTokenSource _tileCts = new CancellationTokenSource();
        private List<SitePhotoViewModel> _allPhotos = new List<SitePhotoViewModel>();

        /// <summary>Vignettes affichées (max 12 — la galerie de l'onglet montre tout). Plus : badge.</summary>
        public ObservableCollection<SitePhotoViewModel> Photos { get; } = new ObservableCollection<SitePhotoViewModel>();

        public ReservationSiteCheckViewModel(SiteChecksViewModel source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            OpenPhotoCommand = new RelayCommand<SitePhotoViewModel>(OpenPhoto, p => p != null);
            OpenRequestCommand = new RelayCommand(OpenRequest, () => CanOpenRequest);
            OpenSiteTabCommand = new RelayCommand(OpenSiteTab, () => HasCheck);

            // Always forces a photo reload, since the keys may have changed even when the check id
            // is the same.
            _source.ChecksChanged += (_, _) => { try { Refresh(forceReloadPhotos: true); } catch (Exception ex) { LogService.Error(ex, "ReservationSiteCheckViewModel refresh failed"); } };
            LocalizationService.CultureChanged += (_, _) => { try { RaiseAll(); } catch (Exception ex) { LogService.Error(ex, "ReservationSiteCheckViewModel culture refresh failed"); } };
        }

        // ── Commandes / événements de navigation ──
        public ICommand OpenPhotoCommand { get; }
        public ICommand OpenRequestCommand { get; }
        public ICommand OpenSiteTabCommand { get; }
        /// <summary>Petit chip « Demande » → onglet « Demandes » filtré (argument = demande id).</summary>
        public Action<string> OpenRequestRequested { get; set; }
        /// <summary>Petit chip de statut → onglet « Site quality » filtré sur ce lot (argument = uid).</summary>
        public Action<string> OpenSiteTabRequested { get; set; }

        // ── État affiché ──
        /// <summary>Pilote la visibilité de la section entière : lot sélectionné,
        /// projet cloud ouvert ET (un relevé existe pour ce lot OU le projet a des relevés).</summary>
        public bool IsVisible => !string.IsNullOrEmpty(_uid) && CloudSession.IsCloudProject
                                 && (_check != null || _source.ProjectHasChecks);
        public bool HasCheck => _check != null;
        public bool IsNotChecked => IsVisible && _check == null;
        public string StatusCode => _check?.Status;
        public string StatusLabel => _check != null ? EventTypeLabelConverter.SiteStatusLabel(_check.Status) : null;
        /// <summary>
        /// CheckedAt is converted to local time and formatted as a short date in the UI culture, so
        /// a culture change needs RaiseAll.
        /// </summary>
        public string DateText => _check?.CheckedAt is { } at ? at.ToLocalTime().ToString("d", CultureInfo.CurrentUICulture) : null;
        public string CheckedByName => _check != null ? _source.CheckedByText(_check) : null;
        public string Note => _check?.Note;
        public bool HasNote => !string.IsNullOrWhiteSpace(_check?.Note);
        public bool HasRequest => !string.IsNullOrEmpty(_check?.RequestId);
        /// <summary>Projet SYN : « Ouvrir la demande » navigue ; sinon chip inactif + explication.</summary>
        public bool CanOpenRequest => HasRequest && CloudSession.IsSyn;
        public string OpenRequestTooltip => CloudSession.IsSyn
            ? LocalizationService.GetString("Site_Detail_OpenRequest")
            : LocalizationService.GetString("Site_Detail_RequestSynOnly");

        public bool HasPhotos => Photos.Count > 0;
        /// <summary>
        /// With 15 photos the panel shows 12 tiles and the text is "+3"; at 12 or fewer it is null.
        /// </summary>
        public string PhotoOverflowText => _allPhotos.Count > 12 ? "+" + (_allPhotos.Count - 12) : null;

        /// <summary>Le dossier de détail vient d'être ouvert sur ce lot : recharge les
        /// miniatures si le lot change, puis notifie tout l'affichage.</summary>
        public void Show(ReservationEntry row)
        {
            try
            {
                var uid = row?.Uid;
                // Case-insensitive so a uid differing only by case counts as the same reservation and does
                // not force a photo reload.
                bool reservationChanged = !string.Equals(uid, _uid, StringComparison.OrdinalIgnoreCase);
                _uid = uid;
                // Liste peut-être jamais chargée : déclencher le fetch idempotent — le
                // ChecksChanged qui suit notifie la section avec l'état final.
                if (!string.IsNullOrEmpty(uid) && CloudSession.IsCloudProject)
                {
                    // Called before Refresh so that, when the list was never loaded, the later
                    // ChecksChanged event redraws the section with the final state.
                    _source.EnsureLoaded();
                }
                Refresh(forceReloadPhotos: reservationChanged);
            }
            catch (Exception ex) { LogService.Error(ex, "ReservationSiteCheckViewModel.Show failed"); }
        }

        private void Refresh(bool forceReloadPhotos)
        {
            var check = CloudSession.IsCloudProject ? _source.LatestCheckFor(_uid) : null;
            // Same check id with identical photo keys keeps the current tiles; a changed id, a
            // changed key list, or either side null reloads them.
            var same = check != null && _check != null && check.Id == _check.Id
                       && check.PhotoKeys.SequenceEqual(_check.PhotoKeys);
            _check = check;
            if (forceReloadPhotos || !same) LoadPhotos();
            RaiseAll();
        }

        /// <summary>Renouvelle le CT des miniatures du lot visible (annule le bundle
        /// précédent) et retourne le jeton du nouveau bundle.</summary>
        private CancellationToken RenewTileCts()
        {
            var old = _tileCts;
            _tileCts = new CancellationTokenSource();
            // Cancel on a token source already disposed elsewhere is ignored so the renewal still
            // completes.
            try { old?.Cancel(); } catch (ObjectDisposedException) { }
            return _tileCts.Token;
        }

        private void LoadPhotos()
        {
            // Bumping the generation first makes the staleness check passed to the loader reject
            // tiles from any earlier bundle, even if cancellation arrives late.
            var gen = ++_generation;
            // Cancels the previous bundle's token before the collections are cleared, so in-flight
            // tile loads stop for a lot that is no longer shown.
            var ct = RenewTileCts();
            Photos.Clear();
            _allPhotos = new List<SitePhotoViewModel>();
            if (_check != null)
            {
                var refs = SiteCheckLogic.PhotoRefs(_check.PhotoKeys, _check.ThumbKeys);
                for (int i = 0; i < refs.Count; i++) _allPhotos.Add(new SitePhotoViewModel(refs[i].OriginalKey, refs[i].ThumbKey, i));
                // Only the first 12 go to the panel; the viewer still gets the full list so it can
                // browse every photo.
                foreach (var p in _allPhotos.Take(12)) Photos.Add(p);
            }
            if (Photos.Count > 0)
            {
                _source.PhotoLoader.LoadTilesAsync(Photos.ToList(), CloudSession.CurrentProjectId, () => gen == _generation, ct);
            }
        }

        private void OpenPhoto(SitePhotoViewModel photo)
        {
            try { _source.PhotoLoader.OpenViewer(_allPhotos, photo); }
            catch (Exception ex) { LogService.Error(ex, "ReservationSiteCheckViewModel.OpenPhoto failed"); }
        }

        private void OpenRequest()
        {
            try
            {
                // Repeats the command's guard because the action can also be invoked directly, and
                // _check is dereferenced on the next line.
                if (!CanOpenRequest) return;  // chip inactif hors SYN
                OpenRequestRequested?.Invoke(_check.RequestId);
            }
            catch (Exception ex) { LogService.Error(ex, "ReservationSiteCheckViewModel.OpenRequest failed"); }
        }

        private void OpenSiteTab()
        {
            try { if (!string.IsNullOrEmpty(_uid)) OpenSiteTabRequested?.Invoke(_uid); }
            catch (Exception ex) { LogService.Error(ex, "ReservationSiteCheckViewModel.OpenSiteTab failed"); }
        }

        private void RaiseAll()
        {
            OnPropertyChanged(nameof(IsVisible));
            OnPropertyChanged(nameof(HasCheck));
            OnPropertyChanged(nameof(IsNotChecked));
            OnPropertyChanged(nameof(StatusCode));
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(DateText));
            OnPropertyChanged(nameof(CheckedByName));
            OnPropertyChanged(nameof(Note));
            OnPropertyChanged(nameof(HasNote));
            OnPropertyChanged(nameof(HasRequest));
            OnPropertyChanged(nameof(CanOpenRequest));
            OnPropertyChanged(nameof(OpenRequestTooltip));
            OnPropertyChanged(nameof(HasPhotos));
            OnPropertyChanged(nameof(PhotoOverflowText));
            // Command CanExecute depends on HasCheck and CanOpenRequest, which change without any
            // command being executed.
            CommandManager.InvalidateRequerySuggested();  // états de chips (Demande/Site) rafraîchis
        }
    }
}
