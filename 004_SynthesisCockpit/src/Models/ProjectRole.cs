/*
 * Project role values SYN, BE and STR; SYN is the default.
 */
namespace SynthesisCockpit.Models;

public enum ProjectRole
{
    SYN,
    BE,
    STR
}
