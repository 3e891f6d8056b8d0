/*
 * Serves a fixed set of BCF priority and status definitions for any organisation, since orgId is
 * never read. Each call awaits the mock latency helper and then copies the static seed into a new
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Production.Models;

namespace Production.Services.Data.Mock
{
    /// <summary>Canned BCF priority and status definitions for host-independent use.</summary>
    public sealed class MockBcfDefinitionsSource : IBcfDefinitionsSource
    {
        /// <summary>
        /// Rank and SortOrder are both numbered from 1 here, while the status seed numbers
        /// SortOrder from 0.
        /// </summary>
        private static readonly IReadOnlyList<BcfPriorityDefinition> PrioritySeed = new List<BcfPriorityDefinition>
        {
            new() { Key = "critical", Label = "Critique", Color = "#ff5f7a", Rank = 1, SortOrder = 1 },
            new() { Key = "high", Label = "Haute", Color = "#f0b64e", Rank = 2, SortOrder = 2 },
            new() { Key = "normal", Label = "Normale", Color = "#5b9dff", Rank = 3, SortOrder = 3 },
            new() { Key = "low", Label = "Basse", Color = "#7d879c", Rank = 4, SortOrder = 4 },
        };

        /// <summary>
        /// Each status's Category repeats its Key.
        /// </summary>
        private static readonly IReadOnlyList<BcfStatusDefinition> StatusSeed = new List<BcfStatusDefinition>
        {
            new() { Key = "open", Label = "Open", Color = "#5b9dff", Category = "open", SortOrder = 0 },
            new() { Key = "in_progress", Label = "In progress", Color = "#f0b64e", Category = "in_progress", SortOrder = 1 },
            new() { Key = "solved", Label = "Solved", Color = "#2fe0a4", Category = "solved", SortOrder = 2 },
            new() { Key = "closed", Label = "Closed", Color = "#7d879c", Category = "closed", SortOrder = 3 },
        };

        private readonly bool _latency;

        public MockBcfDefinitionsSource(bool latency = true) => _latency = latency;

        public async Task<IReadOnlyList<BcfPriorityDefinition>> GetPriorityDefinitionsAsync(Guid orgId, CancellationToken ct)
        {
            await MockLatency.WaitAsync(_latency, ct);
            // ToList hands every caller its own list, so adding or removing entries never changes
            // the seed.
            return PrioritySeed.ToList();
        }

        public async Task<IReadOnlyList<BcfStatusDefinition>> GetStatusDefinitionsAsync(Guid orgId, CancellationToken ct)
        {
            await MockLatency.WaitAsync(_latency, ct);
            return StatusSeed.ToList();
        }

        public void Invalidate()
        {
            // No process cache: each read already returns a fresh list.
        }
    }
}
