using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields
{
    /// <summary>
    /// A pick-one tile set (work kind, status). With a cascade configured
    /// the set is narrowed by the parent's path, and the host re-calls
    /// <see cref="SetOptions"/> each time that path changes.
    /// </summary>
    public sealed partial class EnumFieldVm : FieldViewModel
    {
        [ObservableProperty] private string _selectedCode;

        public EnumFieldVm(FieldDefinition definition)
            : base(definition)
        {
            Settings = definition.Settings as EnumFieldSettings
                       ?? new EnumFieldSettings(System.Array.Empty<EnumFieldOption>(), null);

            // Starts from the full configured list; a cascade later narrows it through SetOptions.
            for (int i = 0; i < Settings.Options.Count; i++)
                Options.Add(Settings.Options[i]);
        }

        public EnumFieldSettings Settings { get; }

        public ObservableCollection<EnumFieldOption> Options { get; } =
            new ObservableCollection<EnumFieldOption>();

        /// <summary>
        /// Replaces the option list. The host calls this when the parent's
        /// path changes.
        /// </summary>
        public void SetOptions(IEnumerable<EnumFieldOption> options)
        {
            Options.Clear();
            if (options != null)
            {
                foreach (var option in options)
                {
                    if (option != null) Options.Add(option);
                }
            }

            // The current code is kept even if it left the list; the missing rule is re-evaluated
            // against the new options instead.
            OnPropertyChanged(nameof(MissingReason));
        }

        [RelayCommand]
        private void Choose(EnumFieldOption option)
        {
            if (option == null) return;
            SelectedCode = option.Code;
        }

        public override MissingReasonKind? MissingReason =>
            FieldRules.EnumMissingReason(IsRequired, SelectedCode, Options);

        public override object CurrentValue => SelectedCode;

        protected override void SeedCore(object value)
        {
            SelectedCode = value as string;
        }

        public override object ToPayload()
        {
            // An empty code is sent as null, the same as no pick.
            return string.IsNullOrEmpty(SelectedCode) ? null : SelectedCode;
        }

        partial void OnSelectedCodeChanged(string value)
        {
            Touch();
            OnPropertyChanged(nameof(MissingReason));
        }
    }
}
