using System;
using System.Collections.Generic;
using System.Globalization;

namespace Production.Services.Data;

/// <summary>
/// Why a real calendar date can still not be chosen. A blocked day is shown but
/// never selectable, so the user sees the limit instead of a failed write.
/// </summary>
public enum MonthCellBlock
{
    /// <summary>An ordinary choosable day.</summary>
    None,

    /// <summary>After today, when future dates are not allowed.</summary>
    Future,

    /// <summary>Further back than the caller's past-days limit.</summary>
    TooFarBack,
}

/// <summary>
/// One cell of the month grid. <see cref="Block"/> and <see cref="BlockedTooltip"/> may be bound independently by a view.
/// </summary>
public sealed class MonthCell
{
    public DateTime Date { get; init; }
    public int Day { get; init; }
    /// <summary>True when the cell is a real day of the shown month; false for the leading/trailing filler cells around it.</summary>
    public bool InMonth { get; init; }
    /// <summary>True for the real day of the shown month that is the clock's date.</summary>
    public bool IsToday { get; init; }
    /// <summary>True for a real day of the shown month that is after <c>today</c>.</summary>
    public bool IsFuture { get; init; }
    /// <summary>True when this cell is <see cref="MonthGrid.Build(int, int, DateTime, DateTime?, DayOfWeek, bool, int?)"/>'s <c>selected</c> date — both match on <see cref="Date"/>.</summary>
    public bool IsSelected { get; init; }
    /// <summary>Which limit blocks this day, if any. A blocked day is always shown and never choosable (see <see cref="IsSelectable"/>). <see cref="MonthCellBlock.None"/> for every day that is choosable and for every filler cell.</summary>
    public MonthCellBlock Block { get; init; }
    /// <summary>A plain-language explanation of <see cref="Block"/> for a tooltip, or <c>null</c> when nothing blocks this cell. Supplied by the caller, not produced here.</summary>
    public string? BlockedTooltip { get; set; }

    /// <summary>
    /// True when the cell is a real day this month <i>and</i> nothing limits it.
    /// </summary>
    public bool IsSelectable => InMonth && Block == MonthCellBlock.None;
}

/// <summary>
/// Grid geometry for the date picker's month view. Pure and framework-free (no WPF, no Revit, no I/O) precisely so the boundary cases — month start on
/// each weekday, leap February, year rollover — are testable without a window, and so the limits on which days may be chosen are supplied by the caller
/// instead of baked into the control.
/// </summary>
public static class MonthGrid
{
    public const int Columns = 7;
    public const int Rows = 6;

    /// <summary>How many filler cells come before the 1st of <c>(year, month)</c> so it lands under the correct weekday column.</summary>
    public static int LeadingBlanks(int year, int month, DayOfWeek firstDayOfWeek)
    {
        var first = new DateTime(year, month, 1);
        // The 7 is added before the modulo so the result is never negative. With a Monday first
        // day, a month starting on Sunday gives (0 - 1 + 7) % 7 = 6 blanks.
        return ((int)first.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
    }

    /// <summary>Today and Future, with no floor — the pre-limits overload, kept so any existing caller compiles unchanged and behaves exactly as it did.</summary>
    public static IReadOnlyList<MonthCell> Build(int year, int month, DateTime today, DateTime? selected, DayOfWeek firstDayOfWeek)
        => Build(year, month, today, selected, firstDayOfWeek, allowFuture: false, maxPastDays: null);

    /// <summary>
    /// Exactly <see cref="Columns"/> × <see cref="Rows"/> cells, leading filler to align the month's 1st under <paramref name="firstDayOfWeek"/>, then the month's real days, then filler to fill the grid.
    /// </summary>
    /// <param name="year"/><param name="month">The month displayed — independent of <paramref name="selected"/>'s. A <c>selected</c> date outside the month simply highlights no cell here.</param>
    /// <param name="today">The clock's date.</param>
    /// <param name="selected">The worker's choice, if any.</param>
    /// <param name="firstDayOfWeek">The culture's first day of the week, so week rows line up with <see cref="WeekdayLabels"/>.</param>
    /// <param name="allowFuture">Whether days after today may be chosen. False keeps the pre-limits behaviour.</param>
    /// <param name="maxPastDays">How far before today is reachable, if there is a limit. <c>null</c> keeps the pre-limits behaviour.</param>
    public static IReadOnlyList<MonthCell> Build(int year, int month, DateTime today, DateTime? selected, DayOfWeek firstDayOfWeek, bool allowFuture, int? maxPastDays)
    {
        // The largest case is 6 leading blanks plus 31 days, which is 37 cells and fits in the
        // 42-cell grid. That is why Rows is 6 and not 5.
        var leading = LeadingBlanks(year, month, firstDayOfWeek);
        var days = DateTime.DaysInMonth(year, month);
        var todayDate = today.Date;
        var hasSelection = selected is not null;
        // default(DateTime) only fills the variable when nothing is selected. hasSelection keeps
        // that placeholder from highlighting a cell.
        var selectedDate = (selected ?? default).Date;
        var cells = new List<MonthCell>(Columns * Rows);
        for (int i = 0; i < Columns * Rows; i++)
        {
            // Cell i holds day i - leading + 1. With 3 leading blanks, cell 3 is the 1st and cells
            // 0–2 are filler.
            var dayIndex = i - leading + 1;
            if (dayIndex < 1 || dayIndex > days)
            {
                // Filler cells keep every default: no date, not in the month, Block None. So they
                // are never selectable and carry no tooltip.
                cells.Add(new MonthCell());
                continue;
            }
            var date = new DateTime(year, month, dayIndex);
            cells.Add(new MonthCell
            {
                Date = date, Day = dayIndex, InMonth = true,
                IsToday = date == todayDate, IsFuture = date > todayDate,
                IsSelected = hasSelection && date == selectedDate,
                Block = BlockOf(date, todayDate, allowFuture, maxPastDays),
            });
        }
        return cells;
    }

    private static MonthCellBlock BlockOf(DateTime date, DateTime today, bool allowFuture, int? maxPastDays)
    {
        // Future is tested first, so a day that is both future and out of range reports Future.
        if (!allowFuture && date > today) return MonthCellBlock.Future;
        // The floor itself can still be chosen. With maxPastDays 30 and today the 31st, the 1st is
        // allowed and only earlier days are blocked. A zero limit blocks every day before today.
        if (maxPastDays is not null && date < today.AddDays(-maxPastDays.Value)) return MonthCellBlock.TooFarBack;
        return MonthCellBlock.None;
    }

    /// <summary>Short day-of-week names, rotated so they line up with the grid's columns. <paramref name="culture"/>'s <see cref="DateTimeFormatInfo.ShortestDayNames"/> start on Sunday, so they are rotated by <see cref="DateTimeFormatInfo.FirstDayOfWeek"/> — English stays S M T W T F S under Sunday-first, becomes M T W T F S S under Monday-first.</summary>
    public static IReadOnlyList<string> WeekdayLabels(CultureInfo? culture)
    {
        var dtf = (culture ?? CultureInfo.CurrentCulture).DateTimeFormat;
        var start = (int)dtf.FirstDayOfWeek;
        var names = dtf.ShortestDayNames;
        var labels = new string[Columns];
        // ShortestDayNames is indexed from Sunday = 0. With Monday first, start is 1, so label 6
        // wraps to (1 + 6) % 7 = 0, which is Sunday.
        for (int i = 0; i < Columns; i++) labels[i] = names[(start + i) % 7];
        return labels;
    }
}
