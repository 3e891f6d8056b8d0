/*
 * Status values Active, Modified, Deleted and New; Active is the default.
 */
namespace SynthesisCockpit.Models;

public enum BeStatus
{
    Active,
    Modified,
    Deleted,
    New
}
