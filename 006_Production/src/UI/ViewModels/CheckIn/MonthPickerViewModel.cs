using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Production.Services.Data;

namespace Production.UI.ViewModels.CheckIn
{
    /// <summary>
    /// The date-picker surface. Holds the grid cells, which month is on
    /// screen, and the shared <see cref="Today"/>. It only moves
    /// through months and reports the chosen date.
    ///
    /// The grid itself comes from <see cref="MonthGrid"/> — this view-model does
    /// not redo that work.
    /// </summary>
    public sealed partial class MonthPickerViewModel : ObservableObject
    {
        private DateTime _displayedMonth;
        private bool _allowFuture;
        private int? _maxPastDays;

        public MonthPickerViewModel(DateTime today, DateTime? selected)
        {
            // The time part is dropped here and on the selection, so comparisons against cell
            // dates and shortcuts match on the day alone.
            Today = today.Date;
            SelectedDate = selected?.Date;
            // The first month shown is the selection's month, or today's when nothing is selected
            // yet; it is always normalised to the 1st.
            _displayedMonth = new DateTime(
                (selected ?? today).Year, (selected ?? today).Month, 1);

            // Builds the grid before the culture subscription, so the first render never waits on
            // a culture change.
            Rebuild();
            LocalizationService.CultureChanged += OnCultureChanged;
        }

        public DateTime Today { get; }

        public ObservableCollection<MonthCell> Cells { get; } =
            new ObservableCollection<MonthCell>();

        public IReadOnlyList<string> WeekdayLabels { get; private set; }

        public event EventHandler<DateTime> DateChosen;

        /// <summary>
        /// Whether "Today" lies inside this host's own bound. When
        /// blocked it holds the explaining sentence the button shows as its
        /// tooltip — and in no other state.
        /// </summary>
        [ObservableProperty] private string _todayBlockedTooltip;

        public bool IsTodayAvailable => TodayBlockedTooltip == null;

        /// <summary>
        /// Whether "Yesterday" lies inside this host's own bound — the
        /// same shape as <see cref="TodayBlockedTooltip"/>.
        /// </summary>
        [ObservableProperty] private string _yesterdayBlockedTooltip;

        public bool IsYesterdayAvailable => YesterdayBlockedTooltip == null;

        /// <summary>
        /// Bounds feed both the grid and the two shortcuts, so a rebuild is needed for the buttons
        /// to pick up the new limits.
        /// </summary>
        public void SetBounds(bool allowFuture, int? maxPastDays)
        {
            _allowFuture = allowFuture;
            _maxPastDays = maxPastDays;
            Rebuild();
        }

        [ObservableProperty] private string _monthLabel = string.Empty;
        [ObservableProperty] private DateTime? _selectedDate;
        [ObservableProperty] private string _selectedLabel = string.Empty;

        [RelayCommand]
        private void PrevMonth()
        {
            _displayedMonth = _displayedMonth.AddMonths(-1);
            Rebuild();
        }

        [RelayCommand]
        private void NextMonth()
        {
            _displayedMonth = _displayedMonth.AddMonths(1);
            Rebuild();
        }

        [RelayCommand]
        private void PickToday()
        {
            // The button is disabled over a locked bound, but a command has
            // its own reachability — an automation binding could still fire.
            if (IsTodayAvailable) Choose(Today);
        }

        [RelayCommand]
        private void PickYesterday()
        {
            if (IsYesterdayAvailable) Choose(Today.AddDays(-1));
        }

        [RelayCommand]
        private void PickDay(MonthCell cell)
        {
            // Out-of-month and blocked days are disabled in the view, but a
            // command shouldn't rely on that to refuse.
            if (cell == null || !cell.IsSelectable) return;
            Choose(cell.Date);
        }

        private void Choose(DateTime date)
        {
            SelectedDate = date.Date;
            // Jumping the view to the chosen month keeps a shortcut pick visible even when it fell
            // outside the displayed grid.
            _displayedMonth = new DateTime(date.Year, date.Month, 1);
            Rebuild();
            // Raised after the rebuild, so a listener reading the labels or cells sees the new
            // selection.
            DateChosen?.Invoke(this, date.Date);
        }

        private void Rebuild()
        {
            // Localized labels are computed here, not stored in the grid, so
            // every culture change recomputes them.
            var culture = CultureInfo.CurrentCulture;
            WeekdayLabels = MonthGrid.WeekdayLabels(culture);
            OnPropertyChanged(nameof(WeekdayLabels));

            MonthLabel = _displayedMonth.ToString(culture.DateTimeFormat.YearMonthPattern, culture);

            // Month-day only.
            SelectedLabel = SelectedDate.HasValue
                ? SelectedDate.Value.ToString(culture.DateTimeFormat.MonthDayPattern, culture)
                : string.Empty;

            // Cells are replaced wholesale on every rebuild; cell instances do not survive a month
            // change or culture change.
            Cells.Clear();
            foreach (var cell in MonthGrid.Build(
                _displayedMonth.Year, _displayedMonth.Month, Today, SelectedDate,
                culture.DateTimeFormat.FirstDayOfWeek, _allowFuture, _maxPastDays))
            {
                cell.BlockedTooltip = SentenceFor(cell.Block);
                Cells.Add(cell);
            }

            // The shortcuts are not necessarily in the displayed grid, so their
            // block is looked up in the month they fall in.
            TodayBlockedTooltip = SentenceFor(BlockOfShortcut(Today));
            YesterdayBlockedTooltip = SentenceFor(BlockOfShortcut(Today.AddDays(-1)));
            // These two are computed from the tooltips and have no change notification of their
            // own, so they are raised by hand.
            OnPropertyChanged(nameof(IsTodayAvailable));
            OnPropertyChanged(nameof(IsYesterdayAvailable));
        }

        /// <summary>
        /// A shortcut is not on the displayed month's grid, so the grid cannot
        /// tell whether it is blocked. Builds the month the shortcut falls in
        /// and picks its cell back out.
        ///
        /// One builder is still what decides: the two shortcuts are a limit of
        /// the same bound as every other day, not a separate rule.
        /// </summary>
        private MonthCellBlock BlockOfShortcut(DateTime date)
        {
            // First day of week is fixed here because only the in-month cell's block is read, and
            // that does not depend on column layout.
            var grid = MonthGrid.Build(
                date.Year, date.Month, Today, null,
                DayOfWeek.Monday,
                _allowFuture, _maxPastDays);

            foreach (var cell in grid)
            {
                if (cell.InMonth && cell.Date == date.Date) return cell.Block;
            }
            // A date not found in its own month's grid counts as unblocked.
            return MonthCellBlock.None;
        }

        private static string SentenceFor(MonthCellBlock block)
        {
            switch (block)
            {
                case MonthCellBlock.Future:
                    return Localizer.Instance["Pointage_Missing_FutureDate"];
                case MonthCellBlock.TooFarBack:
                    return Localizer.Instance["Pointage_Missing_PastDate"];
                default:
                    // Null is the "not blocked" signal that the availability properties test for.
                    return null;
            }
        }

        private void OnCultureChanged(object sender, EventArgs e) => Rebuild();

        /// <summary>
        /// Undoes the <see cref="LocalizationService.CultureChanged"/>
        /// subscription. The event is static, so a host that outlives its own
        /// window otherwise keeps re-rendering it.
        /// </summary>
        public void Detach()
        {
            LocalizationService.CultureChanged -= OnCultureChanged;
        }
    }
}
