using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Services.Data;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields
{
    /// <summary>
    /// A date. The stored form is day-precision with culture-invariant
    /// <c>yyyy-MM-dd</c>.
    /// </summary>
    public sealed partial class DateFieldVm : FieldViewModel
    {
        private readonly IClock _clock;

        [ObservableProperty] private DateTime? _value;

        public DateFieldVm(FieldDefinition definition, IClock clock)
            : base(definition)
        {
            // Without typed settings the field allows future dates and has no past limit.
            Settings = definition.Settings as DateFieldSettings
                       ?? new DateFieldSettings(true, null);
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        public DateFieldSettings Settings { get; }

        /// <summary>Empty until a date is chosen — the host's hint shows instead.</summary>
        public string DisplayText
        {
            get
            {
                if (!Value.HasValue) return string.Empty;
                var culture = CultureInfo.CurrentCulture;
                return Value.Value.ToString(culture.DateTimeFormat.MonthDayPattern, culture);
            }
        }

        /// <summary>
        /// <see cref="DisplayText"/> is the only binding that reads the
        /// culture, and nothing on <see cref="Value"/> changes with it — so
        /// without this the date kept the previous language until the user
        /// happened to pick again.
        /// </summary>
        public void NotifyCultureChanged()
        {
            OnPropertyChanged(nameof(DisplayText));
        }

        /// <summary>
        /// Reads the clock on every evaluation, so the result can change across midnight with no
        /// edit.
        /// </summary>
        public override MissingReasonKind? MissingReason =>
            FieldRules.DateMissingReason(
                IsRequired, Value, Settings.AllowFuture, Settings.MaxPastDays, _clock.Today);

        public override object CurrentValue => Value;

        protected override void SeedCore(object value)
        {
            // A seed that is not a DateTime leaves the field empty.
            Value = value as DateTime?;
        }

        public override object ToPayload()
        {
            // Null when no date is set, which keeps the key out of the custom value map.
            return Value?.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        partial void OnValueChanged(DateTime? value)
        {
            Touch();
            OnPropertyChanged(nameof(DisplayText));
            // Missing depends on the value, so the rule result is re-announced on every change.
            OnPropertyChanged(nameof(MissingReason));
        }
    }
}
