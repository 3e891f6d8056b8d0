/*
 * Presence of the active document: Unresolved (the default), Present or Absent.
 */
namespace SynthesisCockpit.Services.Cloud;

public enum ActiveDocPresence
{
    Unresolved,
    Present,
    Absent
}
