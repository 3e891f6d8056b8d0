/*
 * Project mode with two values: Normal (the default) and Compromised.
 */
namespace SynthesisCockpit.Models;

public enum ProjectMode
{
    Normal,
    Compromised
}
