/*
 * SYN status with four values; Pending is the default, Revision is distinct from Rejected.
 */
namespace SynthesisCockpit.Models;

public enum SynStatus
{
    Pending,
    Approved,
    Revision,
    Rejected
}
