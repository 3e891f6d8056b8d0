/*
 * Backs a new-project dialog. LotRowViewModel holds one editable lot whose colour is drawn from a
 * cycling palette. NewProjectDialogViewModel holds the project fields and the collections of lot
 * rows and member rows. It subscribes to each lot and member as it enters its collection and
 * unsubscribes on removal, so any edit re-raises the validation, can-create and badge properties.
 * The constructor adds a read-only creator row from the session, whose company and lot follow
 * SynCompany and SynSigle, and BuildProject, BuildLots and BuildUsers then turn the edited state
 * into trimmed entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Models.Auth;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Auth;

namespace SynthesisCockpit.ViewModels
{
    // ─────────────────────────────────────────────────────────────────────
    // LOT ROW
    // ─────────────────────────────────────────────────────────────────────
    public class LotRowViewModel : ViewModelBase
    {
        /// <summary>
        /// Default colours handed out in turn to newly added lots.
        /// </summary>
        static readonly string[] _colorCycle = {
            "#FF4A9EFF", "#FFE85A8B", "#FF8DC44E", "#FFF59E0B",
            "#FFA855F7", "#FFFF6B35", "#FF00C9A7", "#FFEF4444"
        };
        /// <summary>
        /// The counter is static and never reset, so the cycle continues across dialogs and
        /// instances.
        /// </summary>
        static int _colorIndex = 0;
        /// <summary>
        /// Post-increment then modulo by 8: the first call returns index 0, and the ninth call,
        /// with the counter at 8, wraps back to the first colour.
        /// </summary>
        public static string NextColor() => _colorCycle[_colorIndex++ % _colorCycle.Length];

        // Palette affichée dans le popup de couleur
        public static readonly string[] SwatchColors = {
            "#FF4A9EFF", "#FFE85A8B", "#FF00C9A7", "#FFF59E0B",
            "#FFA855F7", "#FF8DC44E", "#FF93C5FD", "#FFFDA4AF",
            "#FF6EE7B7", "#FFFCD34D", "#FFC4B5FD", "#FF94A3B8",
        };

        private string _label;
        public string Label { get => _label; set => Set(ref _label, value); }

        private string _code;
        public string Code { get => _code; set => Set(ref _code, value); }

        private string _company;
        public string Company { get => _company; set => Set(ref _company, value); }

        private string _companyCode;
        public string CompanyCode { get => _companyCode; set => Set(ref _companyCode, value); }

        private string _referentName;
        public string ReferentName { get => _referentName; set => Set(ref _referentName, value); }

        private string _contactEmail;
        public string ContactEmail { get => _contactEmail; set => Set(ref _contactEmail, value); }

        private string _colorHex;
        public string ColorHex
        {
            get => _colorHex;
            // ColorBrush is computed from the hex on every read, so it is notified here alongside
            // ColorHex.
            set { Set(ref _colorHex, value); OnPropertyChanged(nameof(ColorBrush)); }
        }

        public SolidColorBrush ColorBrush
        {
            get
            {
                // A null hex uses the default blue; an unparseable hex reaches the catch and gets
                // the same blue, RGB 74, 158, 255; each read creates a new brush.
                try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorHex ?? "#FF4A9EFF")); }
                catch { return new SolidColorBrush(Color.FromRgb(74, 158, 255)); }
            }
        }

        /// <summary>
        /// Text fields are trimmed and nulls stay null, while the colour hex is copied unchanged.
        /// </summary>
        public LotEntry ToLotEntry() => new LotEntry {
            Label = Label?.Trim(), Code = Code?.Trim(), Company = Company?.Trim(),
            CompanyCode = CompanyCode?.Trim(), ReferentName = ReferentName?.Trim(),
            ContactEmail = ContactEmail?.Trim(), ColorHex = ColorHex,
        };
    }

    // ─────────────────────────────────────────────────────────────────────
    // NEW PROJECT DIALOG VM
    // ─────────────────────────────────────────────────────────────────────
    public class NewProjectDialogViewModel : ViewModelBase
    {
        public const string WorksetName = "ELTELOR_OPENINGS";
        public ObservableCollection<LotRowViewModel>     Lots    { get; } = new ObservableCollection<LotRowViewModel>();
        public ObservableCollection<ProjectMemberEntry>  Members { get; } = new ObservableCollection<ProjectMemberEntry>();

        /// <summary>
        /// These defaults stay when there is no session user; otherwise PopulateCreator overwrites
        /// them.
        /// </summary>
        public string CreatorDisplayName { get; private set; } = "—";
        public string CreatorEmail       { get; private set; } = string.Empty;
        public string CreatorInitials    { get; private set; } = "?";

        private string _projectName;
        public string ProjectName
        {
            get => _projectName;
            set
            {
                // The name drives the empty flag and the first validation rule, so every dependent
                // property is raised along with it.
                Set(ref _projectName, value);
                OnPropertyChanged(nameof(IsProjectNameEmpty));
                OnPropertyChanged(nameof(HasValidationError));
                OnPropertyChanged(nameof(ValidationMessage));
                OnPropertyChanged(nameof(CanCreate));
            }
        }

        private string _projectCode;
        public string ProjectCode
        {
            get => _projectCode;
            set { Set(ref _projectCode, value); OnPropertyChanged(nameof(IsProjectCodeEmpty)); }
        }

        /// <summary>
        /// The index starts at 0, and BuildProject falls back to 0 again when it is left blank.
        /// </summary>
        private string _currentIndice = "0";
        public string CurrentIndice
        {
            get => _currentIndice;
            set { Set(ref _currentIndice, value); OnPropertyChanged(nameof(IsCurrentIndiceEmpty)); }
        }

        private string _address;
        public string Address
        {
            get => _address;
            set { Set(ref _address, value); OnPropertyChanged(nameof(IsAddressEmpty)); }
        }

        private string _synCompany;
        public string SynCompany
        {
            get => _synCompany;
            set
            {
                Set(ref _synCompany, value);
                // The read-only member is the creator row; its company is kept in step with this
                // field.
                var row = Members.FirstOrDefault(m => m.IsReadOnly);
                if (row != null) row.Company = value;
            }
        }

        private string _synSigle = "SYN";
        public string SynSigle
        {
            get => _synSigle;
            set
            {
                // The sigle is both the first lot label and the creator row's lot, so both are
                // refreshed, and validation reruns because a blank sigle fails it.
                Set(ref _synSigle, value);
                OnPropertyChanged(nameof(LotLabels));
                var row = Members.FirstOrDefault(m => m.IsReadOnly);
                if (row != null) row.Lot = value;
                NotifyValidation();
            }
        }

        public bool HasSession => SessionContext.IsAuthenticated;

        public IEnumerable<string> LotLabels
        {
            get
            {
                // The lot choices are the sigle first, or SYN when it is blank, followed by each
                // non-blank lot code in list order.
                yield return string.IsNullOrWhiteSpace(SynSigle) ? "SYN" : SynSigle;
                foreach (var lot in Lots)
                    if (!string.IsNullOrWhiteSpace(lot.Code)) yield return lot.Code;
            }
        }

        public bool IsProjectNameEmpty    => string.IsNullOrEmpty(ProjectName);
        public bool IsProjectCodeEmpty    => string.IsNullOrEmpty(ProjectCode);
        public bool IsCurrentIndiceEmpty  => string.IsNullOrEmpty(CurrentIndice);
        public bool IsAddressEmpty        => string.IsNullOrEmpty(Address);
        /// <summary>
        /// The singular key is used only for exactly one item; zero takes the plural, for example
        /// "0" followed by the plural word.
        /// </summary>
        public string LotCountBadge    => $"{Lots.Count} {LocalizationService.GetString(Lots.Count == 1 ? "Badge_LotSingular" : "Badge_LotPlural")}";
        public string MemberCountBadge => $"{Members.Count} {LocalizationService.GetString(Members.Count == 1 ? "Badge_MemberSingular" : "Badge_MemberPlural")}";

        public bool HasValidationError
        {
            get
            {
                // Rules are checked in order: name, sigle, at least one lot, each lot's label and
                // code, each member's name, role and lot, then company for every member except the
                // read-only creator row.
                if (string.IsNullOrWhiteSpace(ProjectName))            return true;
                if (string.IsNullOrWhiteSpace(SynSigle))               return true;
                if (Lots.Count == 0)                                   return true;
                if (Lots.Any(l => string.IsNullOrWhiteSpace(l.Label) || string.IsNullOrWhiteSpace(l.Code))) return true;
                if (Members.Any(m => string.IsNullOrWhiteSpace(m.Name) || string.IsNullOrWhiteSpace(m.Role) || string.IsNullOrWhiteSpace(m.Lot)))   return true;
                if (Members.Any(m => !m.IsReadOnly && string.IsNullOrWhiteSpace(m.Company))) return true;
                return false;
            }
        }

        public bool CanCreate => !HasValidationError;

        public string ValidationMessage
        {
            get
            {
                // This mirrors HasValidationError rule for rule and returns the message of the
                // first rule that fails, or null when none does, so the two must be edited
                // together.
                if (string.IsNullOrWhiteSpace(ProjectName))
                    return LocalizationService.GetString("Val_ProjectNameRequired");
                if (string.IsNullOrWhiteSpace(SynSigle))
                    return LocalizationService.GetString("Val_SynSigleRequired");
                if (Lots.Count == 0)
                    return LocalizationService.GetString("Val_AtLeastOneLot");
                if (Lots.Any(l => string.IsNullOrWhiteSpace(l.Label) || string.IsNullOrWhiteSpace(l.Code)))
                    return LocalizationService.GetString("Val_FillLotFields");
                if (Members.Any(m => string.IsNullOrWhiteSpace(m.Name) || string.IsNullOrWhiteSpace(m.Role) || string.IsNullOrWhiteSpace(m.Lot)))
                    return LocalizationService.GetString("Val_FillMemberFields");
                if (Members.Any(m => !m.IsReadOnly && string.IsNullOrWhiteSpace(m.Company)))
                    return LocalizationService.GetString("Val_FillMemberCompany");
                return null;
            }
        }

        public ICommand AddLotCommand        { get; }
        public ICommand RemoveLotCommand     { get; }
        public ICommand AddMemberCommand     { get; }
        public ICommand RemoveMemberCommand  { get; }

        public NewProjectDialogViewModel()
        {
            AddLotCommand       = new RelayCommand(AddLot);
            // Removing is disabled for a null parameter and, for members, for the read-only
            // creator row; RemoveLot and RemoveMember repeat these checks themselves.
            RemoveLotCommand    = new RelayCommand<LotRowViewModel>(RemoveLot, l => l != null);
            AddMemberCommand    = new RelayCommand(AddMember);
            RemoveMemberCommand = new RelayCommand<ProjectMemberEntry>(RemoveMember,
                m => m != null && !m.IsReadOnly);

            // Each added lot is subscribed and each removed one unsubscribed, so edits inside a
            // row also refresh the badge, the label list and validation.
            Lots.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (LotRowViewModel l in e.NewItems) l.PropertyChanged += OnLotOrMemberChanged;
                if (e.OldItems != null)
                    foreach (LotRowViewModel l in e.OldItems) l.PropertyChanged -= OnLotOrMemberChanged;
                OnPropertyChanged(nameof(LotCountBadge));
                OnPropertyChanged(nameof(LotLabels));
                NotifyValidation();
            };
            // Same pattern for members; member edits do not touch LotLabels, which depends only on
            // lots and the sigle.
            Members.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (ProjectMemberEntry m in e.NewItems) m.PropertyChanged += OnLotOrMemberChanged;
                if (e.OldItems != null)
                    foreach (ProjectMemberEntry m in e.OldItems) m.PropertyChanged -= OnLotOrMemberChanged;
                OnPropertyChanged(nameof(MemberCountBadge));
                NotifyValidation();
            };
            // A language change re-reads the localized badges and the validation message.
            Localizer.Instance.PropertyChanged += (_, __) => {
                OnPropertyChanged(nameof(LotCountBadge));
                OnPropertyChanged(nameof(MemberCountBadge));
                OnPropertyChanged(nameof(ValidationMessage));
            };
            // This runs last, after the Members handler is attached, so the creator row added
            // inside it is subscribed and the member badge and validation are raised.
            PopulateCreator();
        }

        private void OnLotOrMemberChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a lot's code or label changes the label list, while any lot or member property
            // reruns validation.
            if (sender is LotRowViewModel && (e.PropertyName == "Code" || e.PropertyName == "Label"))
                OnPropertyChanged(nameof(LotLabels));
            NotifyValidation();
        }

        private void NotifyValidation()
        {
            OnPropertyChanged(nameof(HasValidationError));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(CanCreate));
        }

        private void PopulateCreator()
        {
            var me = SessionContext.CurrentUser;
            if (me != null)
            {
                // The display name falls back to the email and then to a literal placeholder;
                // initials are computed from that name when the session gives none.
                CreatorDisplayName = me.DisplayName ?? me.Email ?? "Moi";
                CreatorEmail       = me.Email ?? string.Empty;
                CreatorInitials    = me.Initials ?? PermissionService.ComputeInitials(CreatorDisplayName);
                if (string.IsNullOrEmpty(SynCompany)) SynCompany = null;
            }
            // The creator properties have private setters that do not notify, so they are raised
            // by hand, even without a session, to show the defaults.
            OnPropertyChanged(nameof(CreatorDisplayName));
            OnPropertyChanged(nameof(CreatorEmail));
            OnPropertyChanged(nameof(CreatorInitials));
            OnPropertyChanged(nameof(HasSession));

            // The creator row has role SYN and takes its lot and company from the current sigle
            // and company; being read-only, it cannot be removed and is exempt from the company
            // rule.
            Members.Add(new ProjectMemberEntry
            {
                Name                 = CreatorDisplayName,
                DalrebexUsername   = CreatorEmail,
                Role                 = "SYN",
                Lot                  = SynSigle,
                Company              = SynCompany,
                IsReadOnly           = true,
            });
        }

        /// <summary>
        /// Each new lot takes the next colour from the shared cycle.
        /// </summary>
        private void AddLot() => Lots.Add(new LotRowViewModel { ColorHex = LotRowViewModel.NextColor() });
        private void RemoveLot(LotRowViewModel lot) { if (lot != null) Lots.Remove(lot); }
        /// <summary>
        /// New members start with role CET but no name, lot or company, so validation fails until
        /// those are filled.
        /// </summary>
        private void AddMember() => Members.Add(new ProjectMemberEntry { Role = "CET" });
        private void RemoveMember(ProjectMemberEntry m) { if (m != null && !m.IsReadOnly) Members.Remove(m); }

        /// <summary>
        /// Blank arguments leave the current values untouched.
        /// </summary>
        public void PreFill(string name, string number, string address)
        {
            if (!string.IsNullOrWhiteSpace(name))    ProjectName  = name;
            if (!string.IsNullOrWhiteSpace(number))  ProjectCode  = number;
            if (!string.IsNullOrWhiteSpace(address)) Address      = address;
        }

        /// <summary>
        /// Text fields are trimmed; a blank index becomes 0 and a blank sigle becomes SYN, the same
        /// default that LotLabels shows.
        /// </summary>
        public ProjectBlock BuildProject() => new ProjectBlock {
            Name          = ProjectName?.Trim(),
            Code          = ProjectCode?.Trim(),
            Address       = Address?.Trim(),
            CurrentIndice = string.IsNullOrWhiteSpace(CurrentIndice) ? "0" : CurrentIndice.Trim(),
            SynCompany    = SynCompany?.Trim(),
            SynSigle      = string.IsNullOrWhiteSpace(SynSigle) ? "SYN" : SynSigle.Trim(),
        };

        /// <summary>
        /// One entry per lot row, in display order.
        /// </summary>
        public List<LotEntry> BuildLots() => Lots.Select(l => l.ToLotEntry()).ToList();

        /// <summary>Build the initial members list from the rows. The creator's
        /// row gets the canonical Id.</summary>
        public List<UserProfile> BuildUsers()
        {
            var users = new List<UserProfile>();
            var me = SessionContext.CurrentUser;
            foreach (var m in Members)
            {
                // Rows with neither a name nor a username are skipped silently rather than
                // reported.
                if (string.IsNullOrWhiteSpace(m.Name) && string.IsNullOrWhiteSpace(m.DalrebexUsername))
                    continue;
                var profile = m.ToUserProfile();
                if (m.IsReadOnly)
                {
                    // The creator's row – bind to their Dalrebex Id if known.
                    profile.Id = me?.Id ?? profile.Id;
                    // The project creator always becomes superadmin
                    profile.IsProjectAdmin = true;
                }
                users.Add(profile);
            }
            // The list keeps the order of the member rows, with the creator first as added by
            // PopulateCreator unless that row was skipped.
            return users;
        }
    }
}
