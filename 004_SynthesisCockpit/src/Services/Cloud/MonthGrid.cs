using System;
using System.Collections.Generic;
using System.Globalization;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>Pourquoi une cellule n&#x27;est pas choisissable.</summary>
    public enum MonthCellBlock
    {
        /// <summary>Aucun blocage.</summary>
        None,
        OutOfRange,
        Future
    }

    /// <summary>Un quantième d&#x27;une grille mois.</summary>
    public sealed class MonthCell
    {
        public DateTime Date { get; set; }
        public int Day { get; set; }
        /// <summary>
        /// Faux pour les cases de remplissage : le quantième y est rendu vide.
        /// </summary>
        public bool InMonth { get; set; }
        public bool IsToday { get; set; }
        public bool IsSelected { get; set; }
        public MonthCellBlock Block { get; set; }

        public bool IsSelectable { get { return InMonth && Block == MonthCellBlock.None; } }

        /// <summary>Texte d&#x27;infobulle inject&#233; ; le calcul reste local et hors r&#233;seau.</summary>
        public string BlockedTooltip { get; set; }
    }

    /// <summary>
    /// Grille mois du s&#xE9;lecteur de journ&#xE9;e, en WPF pur (le
    /// panel tient son style via Lordador UI).
    /// </summary>
    internal static class MonthGrid
    {
        public const int Columns = 7;
        public const int Rows = 6;

        /// <summary>Cases vides avant le 1er du mois.</summary>
        public static int LeadingBlanks(int year, int month, DayOfWeek firstDayOfWeek)
        {
            int first = (int)new DateTime(year, month, 1).DayOfWeek;
            // For example, if the 1st is a Wednesday (3) and weeks start on Monday (1), there are
            // 2 blanks; the +7 keeps the result from going negative.
            return ((first - (int)firstDayOfWeek) + 7) % 7;
        }

        public static IReadOnlyList<MonthCell> Build(int year, int month, DateTime today,
            DateTime? selected, DayOfWeek firstDayOfWeek, DateTime? min, DateTime? max)
        {
            int blanks = LeadingBlanks(year, month, firstDayOfWeek);
            int daysInMonth = DateTime.DaysInMonth(year, month);
            var t = today.Date;
            var cells = new List<MonthCell>(Columns * Rows);
            // The grid is always 42 cells, enough for 6 blanks plus 31 days, so the layout height
            // never changes.
            for (int i = 0; i < Columns * Rows; i++)
            {
                int day = i - blanks + 1;
                if (day < 1 || day > daysInMonth)
                {
                    // Padding cells keep their default values: not in the month, not selectable,
                    // with DateTime.MinValue as the date.
                    cells.Add(new MonthCell());
                    continue;
                }
                var date = new DateTime(year, month, day);
                cells.Add(new MonthCell
                {
                    Date = date,
                    Day = day,
                    InMonth = true,
                    IsToday = date == t,
                    IsSelected = selected.HasValue && date == selected.Value.Date,
                    Block = BlockOf(date, t, min, max)
                });
            }
            return cells;
        }

        /// <summary>Futur prime sur hors plage.</summary>
        public static MonthCellBlock BlockOf(DateTime date, DateTime today,
                                             DateTime? min, DateTime? max)
        {
            var t = today.Date;
            // Future is checked first, so a future date outside min or max still reports Future.
            if (date.Date > t) return MonthCellBlock.Future;
            if (min.HasValue && date.Date < min.Value.Date) return MonthCellBlock.OutOfRange;
            if (max.HasValue && date.Date > max.Value.Date) return MonthCellBlock.OutOfRange;
            return MonthCellBlock.None;
        }

        /// <summary>Libell&#233;s des colonnes dans l&#x27;ordre effectif des cellules.</summary>
        public static IReadOnlyList<string> WeekdayLabels(CultureInfo culture)
        {
            var c = culture ?? CultureInfo.CurrentCulture;
            // The labels follow the culture's first day of the week, so Build must get the same
            // firstDayOfWeek or the columns will not line up.
            int first = (int)c.DateTimeFormat.FirstDayOfWeek;
            var names = c.DateTimeFormat.ShortestDayNames;
            var labels = new string[Columns];
            for (int i = 0; i < Columns; i++) labels[i] = names[(first + i) % 7];
            return labels;
        }
    }
}
