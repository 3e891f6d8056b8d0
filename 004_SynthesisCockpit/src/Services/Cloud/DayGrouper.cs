using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>Groupe d&#x27;&#xE9;v&#xE9;nements pour une barre de date du fil.</summary>
    internal sealed class DayChunk<T>
    {
        /// <summary>Jour LOCAL (00:00) du groupe.</summary>
        public DateTime Day { get; set; }

        /// <summary>
        /// True si ce groupe est le premier de la page ET que le jour est le
        /// plus r&#xE9;cent d&#xE9;j&#xE0; affich&#xE9;
        /// : on se r&#xE9;attache avec AddRange(Items) (pas de
        /// deuxi&#xE8;me barre de date). Inerte au premier
        /// chargement (pas de bloc pr&#xE9;c&#xE9;dent).
        /// </summary>
        public bool AppendToLast { get; set; }

        public List<T> Items { get; } = new List<T>();
    }

    /// <summary>
    /// D&#xE9;coupe une page d&#x27;&#xE9;v&#xE9;nements (ordre r&#xE9;cent→ancien) en groupes
    /// de jour joignables.
    /// </summary>
    internal static class DayGrouper
    {
        /// <summary>
        /// Items must already run newest to oldest. A day that comes back later after a different
        /// day starts a new chunk and is not merged.
        /// </summary>
        public static List<DayChunk<T>> Split<T>(IEnumerable<T> itemsNewestFirst,
                                                 Func<T, DateTime> localDay,
                                                 DateTime? lastExistingDay)
        {
            var chunks = new List<DayChunk<T>>();
            DayChunk<T> current = null;
            foreach (var item in itemsNewestFirst ?? System.Linq.Enumerable.Empty<T>())
            {
                // Only the date part is compared, so localDay must already be in local time; it is
                // not converted here.
                var day = localDay(item).Date;
                if (current == null || current.Day != day)
                {
                    // Only the first chunk can append to the last one. For example, if the last
                    // day shown is 12 March and the page starts with 12 March items, those items
                    // join the existing date bar.
                    current = new DayChunk<T>
                    {
                        Day = day,
                        AppendToLast = chunks.Count == 0 && lastExistingDay.HasValue
                                       && lastExistingDay.Value.Date == day
                    };
                    chunks.Add(current);
                }
                current.Items.Add(item);
            }
            return chunks;
        }
    }
}
