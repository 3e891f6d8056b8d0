/*
 * Holds the row types of the journal list and the month calendar used by its date fields.
 * JournalEventRow carries one event's ready-made display texts, and its Has flags are true only
 * when the matching text is non-empty. JournalDayGroup gathers such rows under one day header.
 * JournalCalendarViewModel keeps a shown month plus an optional selected day and bounds. Every
 * change to either rebuilds Cells through MonthGrid.Build and then signals the title and weekday
 * labels. Picks and clears leave the calendar only through DateChosen, so the owner decides what
 * to do with the date.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services.Cloud;
using ViewModelBase = Lordador.UI.Helpers.ViewModelBase;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>One choice of a journal filter combo (type or participant); a null code means "any".</summary>
    public sealed class JournalFilterOption
    {
        public JournalFilterOption(string code, string label)
        {
            Code = code;
            Label = label;
        }

        public string Code { get; }
        public string Label { get; }

        /// <summary>
        /// Returning Label lets a combo that shows the object without a template display the label
        /// rather than the type name.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>One event of the journal list.</summary>
    public sealed class JournalEventRow
    {
        public ScEvent Event { get; set; }
        public string ActorName { get; set; }
        public string ActorInitials { get; set; }
        public Brush ActorBrush { get; set; }
        public string Sentence { get; set; }
        /// <summary>approved / rejected / pending, or null for events without a verdict.</summary>
        public string OutcomeTone { get; set; }
        public string OutcomeText { get; set; }
        public string SummaryText { get; set; }
        public string QuoteText { get; set; }
        public string MetaText { get; set; }
        public bool IsValidationReset { get; set; }
        public string ReservationUid { get; set; }
        public string ReservationLabel { get; set; }
        /// <summary>
        /// Only a non-empty uid counts; a ReservationLabel without a uid does not make the row a
        /// reservation link.
        /// </summary>
        public bool HasReservation => !string.IsNullOrEmpty(ReservationUid);
        public bool HasOutcome => !string.IsNullOrEmpty(OutcomeText);
        public bool HasSummary => !string.IsNullOrEmpty(SummaryText);
        public bool HasQuote => !string.IsNullOrEmpty(QuoteText);
    }

    /// <summary>The journal events of one local day, under its header.</summary>
    public sealed class JournalDayGroup
    {
        public JournalDayGroup(DateTime day, string label)
        {
            Day = day;
            Label = label;
        }

        public DateTime Day { get; }
        public string Label { get; }
        /// <summary>
        /// The collection is created with the group and never replaced, so callers fill it after
        /// construction and bound views keep the same instance.
        /// </summary>
        public ObservableCollection<JournalEventRow> Rows { get; } = new ObservableCollection<JournalEventRow>();
    }

    /// <summary>
    /// The month calendar of a journal date field, built on <see cref="MonthGrid"/>: days after
    /// today or outside the other bound are not selectable; picking a day raises
    /// <see cref="DateChosen"/>.
    /// </summary>
    public sealed class JournalCalendarViewModel : ViewModelBase
    {
        /// <summary>
        /// A null selection means no day is highlighted, and a null bound means no limit on that
        /// side; all three are passed to MonthGrid.Build as they are.
        /// </summary>
        private DateTime? _selected, _min, _max;
        /// <summary>
        /// The shown month is always held as the first day of a month: this initializer,
        /// ShowSelectedMonth and AddMonths on a first day all keep day 1.
        /// </summary>
        private DateTime _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        public JournalCalendarViewModel()
        {
            PrevMonthCommand = new RelayCommand(() => ShowMonth(_month.AddMonths(-1)));
            // Next is disabled once the following month starts after today. With today the 15th of
            // March, showing March gives April 1 > March 15 and disables it, while showing
            // February gives March 1 <= today and enables it. Prev has no limit.
            NextMonthCommand = new RelayCommand(() => ShowMonth(_month.AddMonths(1)),
                () => _month.AddMonths(1) <= DateTime.Today);
            // Only selectable cells can be picked. The calendar does not store the picked date
            // itself, so the owner must call Update to move the highlight.
            PickCommand = new RelayCommand<MonthCell>(c => DateChosen?.Invoke(this, c.Date),
                c => c != null && c.IsSelectable);
            // Clearing reports null to subscribers, the same event a pick uses.
            ClearCommand = new RelayCommand(() => DateChosen?.Invoke(this, null));
            // Building in the constructor fills Cells for the current month before any Update
            // call.
            Rebuild();
        }

        public event EventHandler<DateTime?> DateChosen;

        public ObservableCollection<MonthCell> Cells { get; } = new ObservableCollection<MonthCell>();
        public IReadOnlyList<string> WeekdayLabels => MonthGrid.WeekdayLabels(CultureInfo.CurrentUICulture);
        public string MonthTitle => _month.ToString("MMMM yyyy", CultureInfo.CurrentUICulture);

        public ICommand PrevMonthCommand { get; }
        public ICommand NextMonthCommand { get; }
        public ICommand PickCommand { get; }
        public ICommand ClearCommand { get; }

        /// <summary>Sets the selected day and the selectable range.</summary>
        public void Update(DateTime? selected, DateTime? min, DateTime? max)
        {
            _selected = selected;
            _min = min;
            _max = max;
            // Update keeps the shown month; call ShowSelectedMonth to jump to the new selection.
            Rebuild();
        }

        /// <summary>Shows the selected day's month (the current month when none).</summary>
        public void ShowSelectedMonth()
        {
            var d = _selected ?? DateTime.Today;
            ShowMonth(new DateTime(d.Year, d.Month, 1));
        }

        private void ShowMonth(DateTime month)
        {
            _month = month;
            Rebuild();
        }

        private void Rebuild()
        {
            // Cells is cleared and refilled rather than replaced, so a bound view keeps watching
            // the same collection.
            Cells.Clear();
            // The first weekday comes from the same UI culture as WeekdayLabels, so grid columns
            // line up with their headers.
            var first = CultureInfo.CurrentUICulture.DateTimeFormat.FirstDayOfWeek;
            foreach (var c in MonthGrid.Build(_month.Year, _month.Month, DateTime.Today, _selected, first, _min, _max))
                Cells.Add(c);
            OnPropertyChanged(nameof(MonthTitle));
            OnPropertyChanged(nameof(WeekdayLabels));
        }
    }
}
