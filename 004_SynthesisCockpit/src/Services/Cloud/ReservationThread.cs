using System;
using System.Collections.Generic;
using System.Linq;
using Lordador.UI.Helpers;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// Pure shaping of a reservation's events into a timeline: messages form the Conversation, other
/// events the Journal, and the first node of each day is flagged. Segment assignment lives
/// in <see cref="Split"/>. Nothing here touches the API or WPF.
/// </summary>
public static class ReservationThread
{
    /// <summary>
    /// Splits a reservation's entries into two separate chronological segments: Conversation
    /// (<see cref="ThreadEntryKind.Message"/>) and Journal (<see cref="ThreadEntryKind.Event"/>).
    /// Each segment's first node of a day is flagged <see cref="ThreadEntry.StartsNewDay"/>;
    /// the data only says where days begin.
    /// </summary>
    public static ThreadSplit Split(IEnumerable<ThreadEntry> entries)
    {
        // A null sequence or null entries yield empty segments rather than throwing.
        var all = (entries ?? Enumerable.Empty<ThreadEntry>()).Where(e => e != null).ToList();
        var conversation = all.Where(e => e.Kind == ThreadEntryKind.Message).ToList();
        var journal      = all.Where(e => e.Kind == ThreadEntryKind.Event).ToList();
        MarkDays(conversation);
        MarkDays(journal);
        return new ThreadSplit { Conversation = conversation, Journal = journal };
    }

    /// <summary>
    /// Assumes the list is already in time order; an unsorted list would flag the same day more
    /// than once.
    /// </summary>
    private static void MarkDays(List<ThreadEntry> list)
    {
        DateTime? prev = null;
        for (int i = 0; i < list.Count; i++)
        {
            var day = list[i].LocalTime?.Date;
            // An entry with no time has a null day, so a run of timeless entries counts as one day
            // and the first dated entry after them starts a new one.
            list[i].StartsNewDay = i == 0 || day != prev;
            prev = day;
        }
    }

    /// <summary>
    /// Turns raw events into thread entries, oldest first, converted into a display time zone.
    /// </summary>
    public static IReadOnlyList<ThreadEntry> Build(IEnumerable<ScEvent> events, string? myUserId, TimeZoneInfo zone)
    {
        // A null zone falls back to the machine's local zone, so the caller may pass null.
        zone ??= TimeZoneInfo.Local;
        var list = new List<ThreadEntry>();
        if (events == null) return list;

        // Stable chronological order; the id breaks ties between events at the same instant.
        var ordered = events.Where(e => e != null)
            .OrderBy(e => ToUtc(e.CreatedAt) ?? DateTime.MinValue)
            .ThenBy(e => e.Id);

        DateTime? prevDay = null;
        bool first = true;
        foreach (var e in ordered)
        {
            // COMMENT rows are conversation: the human message itself. A comment with no
            // text can't carry any content, so it's skipped outright rather than shown empty.
            ThreadEntry entry;
            // Only the exact lowercase "comment" type is a message; any other casing lands in the
            // Journal.
            if (e.Type == "comment")
            {
                var text = EventPayload.Str(e.Payload, "text");
                // A comment with empty but present text is still kept, since only null is skipped.
                if (text == null) continue;
                entry = new ThreadEntry { Kind = ThreadEntryKind.Message, Text = text };
            }
            else
            {
                entry = new ThreadEntry { Kind = ThreadEntryKind.Event, Text = EventPayload.QuoteText(e.Payload) };
            }
            entry.Source = e;
            // An empty user id or actor id never counts as mine, so two blank ids can't match each
            // other.
            entry.IsMine = !string.IsNullOrEmpty(myUserId)
                        && !string.IsNullOrEmpty(e.ActorId)
                        && string.Equals(e.ActorId, myUserId, StringComparison.OrdinalIgnoreCase);

            var utc = ToUtc(e.CreatedAt);
            // Events without a timestamp keep a null LocalTime; they sort first because the
            // ordering maps them to DateTime.MinValue.
            entry.LocalTime = utc.HasValue ? TimeZoneInfo.ConvertTimeFromUtc(utc.Value, zone) : null;

            var day = entry.LocalTime?.Date;
            entry.StartsNewDay = first || day != prevDay;   // first visible node of each day
            prevDay = day;
            first = false;

            list.Add(entry);
        }

        return list;
    }

    // Null stays null; an unexpected Local/Unspecified value is normalised to UTC.
    private static DateTime? ToUtc(DateTime? value)
    {
        if (value == null) return null;
        var d = value.Value;
        // Unspecified values are taken as already UTC and only relabelled, with no clock shift.
        return d.Kind switch
        {
            DateTimeKind.Utc   => d,
            DateTimeKind.Local => d.ToUniversalTime(),
            _                  => DateTime.SpecifyKind(d, DateTimeKind.Utc),
        };
    }
}
