using Production.Models;

namespace Production.Services.Data.Mock;

/// <summary>
/// <see cref="INotificationSource"/> over <see cref="MockData.Notifications"/>, seeded
/// unread.
/// <see cref="MarkReadAsync"/> freezes the marked rows into read copies; the next
/// <c>GetAsync</c> returns them as read. Raises <see cref="Changed"/> after marking read, the
/// mark-read equivalent of Realtime's <c>trg_notification_signal</c>.
///
/// Teaches: the notification projection over a mock source.
/// </summary>
public sealed class MockNotificationSource : INotificationSource
{
    private readonly MockData _data;
    private readonly bool _latency;

    /// <param name="latency">Simulate network latency — off in unit tests.</param>
    public MockNotificationSource(MockData data, bool latency = true)
    {
        _data = data;
        _latency = latency;
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProductionNotification>> GetAsync(CancellationToken ct)
    {
        // Every read waits first, so a cancelled token surfaces as a cancellation before any data
        // is returned.
        await MockLatency.WaitAsync(_latency, ct);
        // Returns a snapshot list; a later mark-read swaps rows in the seed but never alters a
        // list already handed out.
        return _data.Notifications.ToList();
    }

    /// <inheritdoc />
    public async Task MarkReadAsync(Guid[] ids, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // A null id array marks nothing but still raises Changed; duplicate ids collapse in the
        // set.
        var idSet = new HashSet<Guid>(ids ?? Array.Empty<Guid>());
        for (var i = 0; i < _data.Notifications.Count; i++)
        {
            var n = _data.Notifications[i];
            // Already-read rows are skipped, so marking the same id twice rebuilds nothing.
            if (!idSet.Contains(n.Id) || !n.IsUnread) continue;
            // The row is replaced with a copy rather than mutated, so any caller still holding the
            // old instance keeps seeing it unread.
            _data.Notifications[i] = new ProductionNotification
            {
                Id = n.Id,
                ActorId = n.ActorId,
                ActorInitials = n.ActorInitials,
                TopicId = n.TopicId,
                TopicRef = n.TopicRef,
                Kind = n.Kind,
                Payload = n.Payload,
                ActorName = n.ActorName,
                OccurredAt = n.OccurredAt,
                IsUnread = false,
                ProjectId = n.ProjectId,
                SessionId = n.SessionId,
            };
        }

        // Raised once per call, even when no row changed.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
