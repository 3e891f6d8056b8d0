/*
 * Summarises the loaded project families as four stat cards and a donut chart that has one slice
 * per source project. Update stores the families and the project count, then rebuilds every
 * derived value from that stored state and raises change notifications for all four bound
 * properties. The donut groups families by SourcePath without regard to case and sorts the groups
 * by family count, largest first. The first eight groups get their own slices, and any remaining
 * groups are merged into one extra slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lordador.UI.Helpers;
using SmartBrowse.Models;
using SmartBrowse.UI.Controls;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.ProjectFamilies.Sections
{
    public class DashboardSectionViewModel : LocalizedSectionViewModel
    {
        /// <summary>
        /// Caps the number of named slices, so the donut can hold up to nine segments once the
        /// extra "others" slice is added.
        /// </summary>
        private const int MaxDonutSlices = 8;

        /// <summary>
        /// Starts empty so that the rebuild run by the constructor yields zero counts and an empty
        /// donut rather than failing on null.
        /// </summary>
        private IReadOnlyList<ProjectFamilyRecord> _families = Array.Empty<ProjectFamilyRecord>();
        private int _projectCount;

        public DashboardSectionViewModel()
        {
            // Fills StatCards and DonutSegments before the first Update so that bindings never see
            // them as null.
            RebuildLocalizedContent();
        }

        /// <summary>Pull the loaded families in from the host page + project count.</summary>
        public void Update(IReadOnlyList<ProjectFamilyRecord> families, int projectCount)
        {
            // A null list is treated as no families, which gives zero counts and an empty donut.
            _families = families ?? Array.Empty<ProjectFamilyRecord>();
            _projectCount = projectCount;
            RebuildLocalizedContent();
        }

        protected override void RebuildLocalizedContent()
        {
            var familyCount = _families.Count;
            // Counts the types across all families, where each family contributes its own
            // TypeCount.
            var typeCount = _families.Sum(f => f.TypeCount);
            // Families with a null or empty Category are counted under a single label, and names
            // are compared ignoring case in the current culture. For example, "Doors", "doors" and
            // "" give a count of 2.
            var categoryCount = _families
                .Select(f => string.IsNullOrEmpty(f.Category) ? L("Category_Unclassified") : f.Category)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .Count();

            StatCards = new[]
            {
                new StatCardItem(L("Dash_PF_Scanned"), _projectCount.ToString(), L("Dash_PF_ScannedSub")),
                new StatCardItem(L("Dash_PF_Found"), familyCount.ToString(), L("Dash_PF_FoundSub")),
                new StatCardItem(L("Dash_PF_Types"), typeCount.ToString(), L("Dash_PF_TypesSub")),
                new StatCardItem(L("Dash_PF_Categories"), categoryCount.ToString(), L("Dash_PF_CategoriesSub"))
            };

            // The family count is the denominator for every percentage, and it includes families
            // without a SourcePath, so the slice percentages can add up to less than 100.
            DonutSegments = BuildDonut(familyCount);

            // DonutCenterValue is raised as well because it reads _families directly and changes
            // with each Update.
            OnPropertyChanged(nameof(StatCards));
            OnPropertyChanged(nameof(DonutSegments));
            OnPropertyChanged(nameof(DonutCenterValue));
            OnPropertyChanged(nameof(DonutCenterLabel));
        }

        public IReadOnlyList<StatCardItem> StatCards { get; private set; }

        /// <summary>
        /// Slices of the donut, ranked by families per source project. Each slice
        /// colour comes from the shared <see cref="CategoryPalette"/>.
        /// </summary>
        public IReadOnlyList<DonutSegment> DonutSegments { get; private set; }

        public string DonutCenterValue => _families.Count.ToString();
        public string DonutCenterLabel => L("Dash_Families");

        private IReadOnlyList<DonutSegment> BuildDonut(int total)
        {
            // Returning early here also keeps Segment from dividing by a zero total.
            if (total == 0) return Array.Empty<DonutSegment>();

            // One slice per source project, ranked by families found.
            var byProject = _families
                .Where(f => !string.IsNullOrEmpty(f.SourcePath))
                .GroupBy(f => f.SourcePath, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Name = ProjectName(g.Key), Count = g.Count() })
                .OrderByDescending(x => x.Count)
                .ToList();
            // When every family lacks a SourcePath, no group survives the filter and the donut
            // stays empty.
            if (byProject.Count == 0) return Array.Empty<DonutSegment>();

            var segments = new List<DonutSegment>();
            var top = byProject.Take(MaxDonutSlices).ToList();
            for (var i = 0; i < top.Count; i++)
                segments.Add(Segment(top[i].Name, top[i].Count, total, i));

            if (byProject.Count > MaxDonutSlices)
            {
                // For example, with 10 projects the top 8 get their own slices and this sums the
                // last 2. That slice takes index 8, which is the next palette key after the top
                // slices.
                var rest = byProject.Skip(MaxDonutSlices).Sum(x => x.Count);
                segments.Add(Segment(L("Dash_Others"), rest, total, top.Count));
            }
            return segments;
        }

        /// <summary>
        /// The percentage uses Math.Round's default to-even rounding. For 1 family out of 3, 33.33
        /// gives "33%", and for 1 out of 40, 2.5 rounds to "2%".
        /// </summary>
        private static DonutSegment Segment(string label, int count, int total, int index) => new DonutSegment
        {
            Label = label,
            Value = count,
            BrushKey = CategoryPalette.BrushKeyAt(index),
            DisplayValue = count.ToString(),
            Percent = ((int)Math.Round(100.0 * count / total)) + "%"
        };

        /// <summary>
        /// Turns a path such as "C:\p\Tower.rvt" into "Tower". If the path call throws, the raw
        /// path is used as the label.
        /// </summary>
        private static string ProjectName(string sourcePath)
        {
            try { return System.IO.Path.GetFileNameWithoutExtension(sourcePath); }
            catch { return sourcePath; }
        }

        /// <summary>One stat card — anonymous types don't carry through XAML bindings cleanly.</summary>
        public sealed class StatCardItem
        {
            /// <summary>
            /// isSmall defaults to false, and none of the four cards built here sets it.
            /// </summary>
            public StatCardItem(string label, string value, string sub, bool isSmall = false)
            {
                Label = label;
                Value = value;
                Sub = sub;
                IsSmall = isSmall;
            }

            public string Label { get; }
            public string Value { get; }
            public string Sub { get; }
            public bool IsSmall { get; }
        }
    }
}
