using System;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>Identifies one thread load: its generation and the reservation it was started for.</summary>
internal readonly struct ThreadTicket
{
    public ThreadTicket(int generation, string reservationUid)
    {
        Generation = generation;
        ReservationUid = reservationUid;
    }

    public int Generation { get; }
    public string ReservationUid { get; }
}

/// <summary>Lets only the latest thread request for the current reservation apply its result.</summary>
internal sealed class ThreadRequestGuard
{
    private ThreadTicket _current;

    public ThreadTicket Current => _current;

    public ThreadTicket Begin(string reservationUid)
    {
        // Each Begin makes all earlier tickets stale, even for the same reservation.
        _current = new ThreadTicket(_current.Generation + 1, reservationUid);
        return _current;
    }

    /// <summary>
    /// Both generation and reservation must match; the default ticket has generation 0, so the
    /// first Begin yields 1.
    /// </summary>
    public bool MayApply(ThreadTicket ticket) =>
        ticket.Generation == _current.Generation
        && string.Equals(ticket.ReservationUid, _current.ReservationUid, StringComparison.OrdinalIgnoreCase);
}
