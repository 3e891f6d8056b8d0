/*
 * Builds the analytics snapshot for a project and its direct child phases from the shared mock
 * data, measuring ages against the mock clock rather than the wall clock. Topics are first
 * narrowed to the scope and to the creation window for the period. Open topics feed the age
 * buckets, median age, staleness and priority bars, while all in-window topics feed the status mix
 * and weekly delta. Sessions are taken from the same scope but ignore the period, and BucketOf,
 * Median, PeriodStart and AgeKeys are the helpers the main method leans on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Production.Models;
using Lordador.UI.Helpers;

namespace Production.Services.Data.Mock
{
    /// <summary>Host-independent analytics: the scope = the project + its child phases; "now" = the mock data's clock.</summary>
    public sealed class MockAnalyticsSource : IAnalyticsSource
    {
        private readonly MockData _data;
        private readonly bool _latency;

        public MockAnalyticsSource(MockData data, bool latency = true)
        {
            _data = data;
            _latency = latency;
        }

        public async Task<BcfAnalytics> GetProjectAnalyticsAsync(Guid projectId, AnalyticsPeriod period, CancellationToken ct)
        {
            await MockLatency.WaitAsync(_latency, ct);

            // Only one level of children matches, because the test is ParentId == projectId; a
            // grandchild phase is left out of the scope.
            var scopeIds = _data.Projects
                .Where(p => p.Id == projectId || p.ParentId == projectId)
                .Select(p => p.Id)
                .ToHashSet();
            // When the id is unknown this is null, and Scope and Phase fall back to empty strings
            // at the end.
            var scope = _data.Projects.FirstOrDefault(p => p.Id == projectId);

            DateTimeOffset now = _data.Clock.Now;
            DateTimeOffset since = PeriodStart(period, now);

            var topics = _data.Topics.Where(t => scopeIds.Contains(t.ProjectId) && t.CreatedAt >= since).ToList();
            var open = topics.Where(t => t.TopicStatus == BcfTopicStatus.Open || t.TopicStatus == BcfTopicStatus.InProgress).ToList();

            // The ages are sorted ascending here because Median reads its middle entries by index
            // and expects sorted input.
            var ages = open.Select(t => (now - t.CreatedAt).TotalDays).OrderBy(d => d).ToList();

            var bucketCounts = new int[5];
            foreach (double age in ages)
                bucketCounts[BucketOf(age)]++;
            // The floor of 1 keeps Fraction defined when there are no open topics. Fraction is
            // relative to the tallest bucket, whereas Percent is relative to the open total. For
            // counts [2,1,0,0,1], bucket 0 gets Percent 50 and Fraction 1.0, and bucket 1 gets 25
            // and 0.5.
            int ageMax = Math.Max(1, bucketCounts.Max());
            var ageBuckets = bucketCounts.Select((n, i) => new AgeBucket
            {
                LabelKey = AgeKeys[i],
                Count = n,
                Percent = open.Count == 0 ? 0 : (int)Math.Round(n * 100.0 / open.Count),
                Fraction = (double)n / ageMax,
                BrushKey = $"AgeBucket{i}Brush",
            }).ToArray();

            var statuses = new[] { BcfTopicStatus.Open, BcfTopicStatus.InProgress, BcfTopicStatus.Solved, BcfTopicStatus.Closed };
            // Each percentage is rounded on its own with Math.Round's default to-even rounding, so
            // 12.5 becomes 12, and the four values need not add up to 100.
            var statusMix = statuses.Select(s => new StatusCount
            {
                Status = s,
                Count = topics.Count(t => t.TopicStatus == s),
                Percent = topics.Count == 0 ? 0 : (int)Math.Round(topics.Count(t => t.TopicStatus == s) * 100.0 / topics.Count),
                Fraction = topics.Count == 0 ? 0 : (double)topics.Count(t => t.TopicStatus == s) / topics.Count,
            }).ToArray();

            // Ranked, tone-free bar chart of what is still OPEN by priority (over the open set, not all topics).
            var priorities = new[] { BcfPriority.Critical, BcfPriority.Major, BcfPriority.Normal, BcfPriority.Minor };
            var prioCounts = priorities.Select(p => (p, n: open.Count(t => t.Priority == p))).ToArray();
            int prioMax = Math.Max(1, prioCounts.Max(p => p.n));
            var priorityMix = prioCounts.Select(p => new PriorityCount { Priority = p.p, Count = p.n, Fraction = (double)p.n / prioMax }).ToArray();

            // The thresholds are strict, so a topic exactly 7 days old is not stale. Every topic
            // counted over 30 is also counted over 7.
            int staleOver7 = open.Count(t => (now - t.CreatedAt).TotalDays > 7);
            int staleOver30 = open.Count(t => (now - t.CreatedAt).TotalDays > 30);

            var sessions = _data.Sessions.Where(s => scopeIds.Contains(s.ProjectId)).Select(s =>
            {
                // This lookup finds the project because every id in scopeIds came from
                // _data.Projects.
                SqmProject project = _data.Projects.First(p => p.Id == s.ProjectId);
                var sTopics = _data.Topics.Where(t => t.BcfId == s.Id).ToList();
                // Mock topics linked by BcfId take precedence, and the stored counters are used
                // only when none exist. With TopicsTotal 10 and TopicsOpen 3, resolved is 7 and
                // Percent is 70.
                int total = sTopics.Count > 0 ? sTopics.Count : (s.TopicsTotal ?? 0);
                int resolved = sTopics.Count > 0
                    ? sTopics.Count(t => t.TopicStatus == BcfTopicStatus.Solved || t.TopicStatus == BcfTopicStatus.Closed)
                    : (s.TopicsTotal ?? 0) - (s.TopicsOpen ?? 0);
                return new SessionProgress
                {
                    ProjectName = project.Name,
                    ProjectBrushKey = CategoryPalette.BrushKeyAt(_data.Projects.IndexOf(project)),
                    SessionName = s.Name,
                    Resolved = resolved,
                    Total = total,
                    Percent = total == 0 ? 0 : (int)Math.Round(resolved * 100.0 / total),
                    UpdatedAt = s.LastActivityAt,
                    IsComplete = total > 0 && resolved == total,
                };
            }).OrderBy(sp => sp.Percent).ToArray();

            // Only in-window topics count here, and a resolved topic counts if it was updated
            // within the last 7 days. With 5 created and 2 resolved, OpenDeltaWeek is +3.
            var resolvedThisWeek = topics.Count(t =>
                (t.TopicStatus == BcfTopicStatus.Solved || t.TopicStatus == BcfTopicStatus.Closed) && (now - t.UpdatedAt).TotalDays <= 7);
            var createdThisWeek = topics.Count(t => (now - t.CreatedAt).TotalDays <= 7);

            // The earliest review falling on or after today's date is chosen. The cast to
            // DateTime? makes FirstOrDefault return null rather than a default date when no
            // session qualifies.
            DateTime? nextReview = _data.Sessions
                .Where(s => scopeIds.Contains(s.ProjectId) && s.ReviewDate.HasValue && s.ReviewDate.Value >= now.Date)
                .Select(s => s.ReviewDate!.Value)
                .OrderBy(d => d)
                .Cast<DateTime?>()
                .FirstOrDefault();

            return new BcfAnalytics
            {
                OpenTopics = open.Count,
                TotalTopics = topics.Count,
                OpenDeltaWeek = createdThisWeek - resolvedThisWeek,
                MedianAgeDays = Median(ages),
                MedianAgeDeltaDays = 1,
                StaleOver7 = staleOver7,
                StaleOver7Pct = open.Count == 0 ? 0 : Math.Round(staleOver7 * 100.0 / open.Count),
                StaleOver30 = staleOver30,
                StaleOver30Pct = open.Count == 0 ? 0 : Math.Round(staleOver30 * 100.0 / open.Count),
                Unassigned = open.Count(t => !t.AssignedTo.HasValue || !t.DueDate.HasValue),
                AgeBuckets = ageBuckets,
                StatusMix = statusMix,
                PriorityMix = priorityMix,
                Sessions = sessions,
                NextReviewDate = nextReview,
                NextReviewTopics = open.Count(t => t.Priority == BcfPriority.Critical || t.Priority == BcfPriority.Major),
                Scope = scope?.Name ?? string.Empty,
                Phase = scope?.Phase ?? string.Empty,
                SessionCount = sessions.Length,
            };
        }

        /// <summary>
        /// The returned index addresses both bucketCounts and AgeKeys. For example, 10 days maps to
        /// bucket 2 and 31 days maps to bucket 4.
        /// </summary>
        internal static int BucketOf(double days)
        {
            if (days <= 3) return 0;
            if (days <= 7) return 1;
            if (days <= 14) return 2;
            if (days <= 30) return 3;
            return 4;
        }

        /// <summary>
        /// For an even count the two middle values are averaged: for [1,3,5,9], mid is 2 and the
        /// result is (3+5)/2 = 4. An empty list yields 0.
        /// </summary>
        internal static double Median(List<double> sorted)
        {
            if (sorted.Count == 0) return 0;
            int mid = sorted.Count / 2;
            return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
        }

        /// <summary>
        /// All periods, and any unlisted ones, start at DateTimeOffset.MinValue, so no topic is
        /// excluded by date.
        /// </summary>
        private static DateTimeOffset PeriodStart(AnalyticsPeriod period, DateTimeOffset now) => period switch
        {
            AnalyticsPeriod.Last7Days => now.AddDays(-7),
            AnalyticsPeriod.Last30Days => now.AddDays(-30),
            AnalyticsPeriod.All => DateTimeOffset.MinValue,
            _ => DateTimeOffset.MinValue,
        };

        /// <summary>
        /// The order must match BucketOf, and the array needs exactly five entries, one per bucket.
        /// </summary>
        private static readonly string[] AgeKeys =
        {
            "ProdStat_Age_0_3", "ProdStat_Age_4_7", "ProdStat_Age_8_14", "ProdStat_Age_15_30", "ProdStat_Age_30_Plus",
        };
    }
}
