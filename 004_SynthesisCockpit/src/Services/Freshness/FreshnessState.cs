/*
 * Freshness result: Unknown (the default), Match, Divergent, Missing or Unverifiable.
 */
namespace SynthesisCockpit.Services.Freshness;

public enum FreshnessState
{
    Unknown,
    Match,
    Divergent,
    Missing,
    Unverifiable
}
