/*
 * Lists and creates BCF sessions over the Sessions list of a MockData instance. A session created
 * here shows up in later reads from any source that holds the same instance. Reads put the most
 * recent LastActivityAt first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Production.Models;

namespace Production.Services.Data.Mock
{
    /// <summary>Canned BCF sessions over the mock data.</summary>
    public sealed class MockBcfSessionSource : IBcfSessionSource
    {
        private readonly MockData _data;
        private readonly bool _latency;

        public MockBcfSessionSource(MockData data, bool latency = true)
        {
            _data = data;
            _latency = latency;
        }

        public async Task<DatedRead<BcfSession>> GetSessionsAsync(Guid projectId, CancellationToken ct)
        {
            await MockLatency.WaitAsync(_latency, ct);
            // Only sessions whose ProjectId is exactly this project are returned, with no child
            // phases included.
            return DatedRead.Live(_data.Sessions.Where(s => s.ProjectId == projectId)
                .OrderByDescending(s => s.LastActivityAt).ToList());
        }

        public async Task<DatedRead<BcfSession>> GetOrgSessionsAsync(Guid orgId, IReadOnlyCollection<Guid> projectIds, CancellationToken ct)
        {
            await MockLatency.WaitAsync(_latency, ct);
            // The selected project set IS the scope (a selected project also shows its child phases' sessions);
            // the org argument is not used for filtering.
            var wanted = new HashSet<Guid>(projectIds ?? Array.Empty<Guid>());
            // This maps each child phase to its parent so that a session is kept when its own
            // project or its direct parent is selected. A grandchild's sessions are not reached.
            var parentOf = _data.Projects.Where(p => p.ParentId.HasValue)
                .ToDictionary(p => p.Id, p => p.ParentId!.Value);
            return DatedRead.Live(_data.Sessions
                .Where(s => wanted.Contains(s.ProjectId)
                    || (parentOf.TryGetValue(s.ProjectId, out var parent) && wanted.Contains(parent)))
                .OrderByDescending(s => s.LastActivityAt).ToList());
        }

        public async Task<DataResult<BcfSession>> CreateSessionAsync(BcfSessionDraft draft, CancellationToken ct)
        {
            await MockLatency.WaitAsync(_latency, ct);
            // An empty or whitespace-only name fails with "name_required" before anything is
            // added.
            if (string.IsNullOrWhiteSpace(draft.Name))
                return new DataResult<BcfSession>.Failed("name_required", null);

            var project = _data.Projects.FirstOrDefault(p => p.Id == draft.ProjectId);
            // The draft's org is used unless it is Guid.Empty. Otherwise the project's org is
            // used, and when the project is unknown the result stays Guid.Empty.
            var orgId = draft.OrgId != Guid.Empty ? draft.OrgId : (project?.OrgId ?? Guid.Empty);
            var created = new BcfSession
            {
                Id = Guid.NewGuid(),
                ProjectId = draft.ProjectId,
                OrgId = orgId,
                Name = draft.Name.Trim(),
                Status = BcfSessionStatus.Active,
                ReviewDate = draft.ReviewDate,
                ParticipantIds = draft.ParticipantIds,
                TopicsTotal = 0,
                TopicsOpen = 0,
                LastActivityAt = _data.Clock.Now,
            };
            // The new session carries the mock clock's current time, so it sorts first in the next
            // read for its project.
            _data.Sessions.Add(created);
            return new DataResult<BcfSession>.Ok(created);
        }
    }
}
