/*
 * Outcome of a cloud write check: Allowed, or the reason it is refused.
 */
namespace SynthesisCockpit.Services.Cloud;

internal enum CloudWriteDecision
{
    Allowed,
    NoReservation,
    Role,
    Locked,
    Lot,
    ForeignDocument
}
