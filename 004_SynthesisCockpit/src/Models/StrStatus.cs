/*
 * STR status values Pending, Approved and Rejected; Pending is the default.
 */
namespace SynthesisCockpit.Models;

public enum StrStatus
{
    Pending,
    Approved,
    Rejected
}
