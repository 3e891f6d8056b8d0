/*
 * Tests MonthGrid, which lays out a month as a grid with blank cells before day one and flags
 * selection, today and blocked days, and DayGrouper, which splits timestamps into day chunks and
 * marks when a new page continues the last day shown.
 */
using System;
using System.Linq;
using SynthesisCockpit.Services.Cloud;

namespace Lordador.Tests.Synthesis
{
    [Collection("Synthesis")]
    public class JournalGridTests
    {
        /// <summary>
        /// A fixed today keeps the Future blocks and the IsToday flag independent of the clock.
        /// </summary>
        private static readonly DateTime Today = new DateTime(2026, 3, 18);

        [Fact]
        public void Month_grid_has_42_cells_with_leading_blanks_and_blocks()
        {
            // March 2026 starts on a Sunday: 6 blanks when weeks start on Monday.
            var cells = MonthGrid.Build(2026, 3, Today, new DateTime(2026, 3, 10), DayOfWeek.Monday,
                min: new DateTime(2026, 3, 5), max: null);

            // Six rows of seven cells, enough for any month even with six leading blanks.
            Assert.Equal(42, cells.Count);
            Assert.All(cells.Take(6), c => Assert.False(c.InMonth));
            Assert.Equal(1, cells[6].Day);
            Assert.True(cells.Single(c => c.Day == 10 && c.InMonth).IsSelected);
            Assert.True(cells.Single(c => c.Day == 18 && c.InMonth).IsToday);
            Assert.Equal(MonthCellBlock.OutOfRange, cells.Single(c => c.Day == 4 && c.InMonth).Block);
            Assert.Equal(MonthCellBlock.Future, cells.Single(c => c.Day == 19 && c.InMonth).Block);
            Assert.True(cells.Single(c => c.Day == 5 && c.InMonth).IsSelectable);
        }

        [Fact]
        public void Future_outranks_the_range_bounds()
            => Assert.Equal(MonthCellBlock.Future, MonthGrid.BlockOf(Today.AddDays(1), Today, null, Today.AddDays(-3)));

        [Fact]
        public void Events_split_into_days_and_the_first_day_of_a_page_joins_the_last_shown()
        {
            var times = new[] { Today.AddHours(15), Today.AddHours(9), Today.AddDays(-1).AddHours(20), Today.AddDays(-3) };

            var first = DayGrouper.Split(times, t => t.Date, null);
            // The second page is given the day the first page ended on, so its single chunk is
            // flagged to join that day instead of starting a new one.
            var next = DayGrouper.Split(new[] { Today.AddDays(-3) }, t => t.Date, Today.AddDays(-3));

            Assert.Equal(new[] { Today, Today.AddDays(-1), Today.AddDays(-3) }, first.Select(c => c.Day));
            Assert.Equal(2, first[0].Items.Count);
            Assert.False(first[0].AppendToLast);
            Assert.True(Assert.Single(next).AppendToLast);
        }
    }
}
