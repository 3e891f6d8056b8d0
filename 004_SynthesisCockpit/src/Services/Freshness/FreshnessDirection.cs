/*
 * Freshness direction: Unknown (the default), LinkBehindCloud or AuthorNotSynced.
 */
namespace SynthesisCockpit.Services.Freshness;

public enum FreshnessDirection
{
    Unknown,
    LinkBehindCloud,
    AuthorNotSynced
}
