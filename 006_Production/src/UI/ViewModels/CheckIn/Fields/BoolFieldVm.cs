/*
 * Holds a checkbox answer for the check-in form: the constructor seeds it from the settings
 * default, and each later change of the value calls Touch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields
{
    /// <summary>
    /// A yes/no checkbox. It never counts as missing.
    /// </summary>
    public sealed partial class BoolFieldVm : FieldViewModel
    {
        /// <summary>
        /// Plain <c>bool</c>: a checkbox is never indeterminate.
        /// </summary>
        [ObservableProperty] private bool _value;

        public BoolFieldVm(FieldDefinition definition)
            : base(definition)
        {
            // Settings of any other type, or none, fall back to a default of false.
            Settings = definition.Settings as BoolFieldSettings ?? new BoolFieldSettings(false);
            // Settings must be assigned first, since seeding reads Settings.Default.
            Seed(Settings.Default);
        }

        public BoolFieldSettings Settings { get; }

        public override MissingReasonKind? MissingReason => null;

        public override object CurrentValue => Value;

        protected override void SeedCore(object value)
        {
            // A null or non-bool seed gives false, never an exception.
            Value = value is bool b && b;
        }

        public override object ToPayload() => Value;

        partial void OnValueChanged(bool value) => Touch();
    }
}
