/*
 * Severity values from None (zero) through Green, Amber, Coral and Red.
 */
namespace SynthesisCockpit.Models;

public enum SentinelSeverity
{
    None,
    Green,
    Amber,
    Coral,
    Red,
}
